using System.Globalization;
using System.Text.Json;

namespace ValviNor.UI;

/// <summary>
/// What the community chat does with the chat server's JSON apart from drawing it. Nothing here
/// touches WPF, so the rules run (and are tested) without a window.
/// </summary>
internal static class ChatRules
{
    /// <summary>
    /// Only allowed rooms are listed. A missing unread or mentions count becomes 0, and a missing
    /// lastReadId becomes "0".
    /// </summary>
    internal static Room[] Rooms(JsonElement data) => data.GetProperty("rooms").EnumerateArray().Where(r => r.GetProperty("allowed").GetBoolean())
        .Select(r => new Room(r.GetProperty("id").GetString()!, r.GetProperty("name").GetString()!, r.GetProperty("description").GetString()!, r.GetProperty("allowed").GetBoolean(), r.TryGetProperty("unread", out var unread) ? unread.GetInt32() : 0, r.TryGetProperty("lastReadId", out var lastRead) ? lastRead.GetString()! : "0", r.TryGetProperty("mentions", out var mentions) ? mentions.GetInt32() : 0)).ToArray();

    /// <summary>
    /// Keep the same room by id after the rebuild. If it is gone, fall back to the first listed
    /// room, or null when no room is allowed.
    /// </summary>
    internal static Room? Keep(IEnumerable<Room> rooms, string? selected) => rooms.FirstOrDefault(r => r.Id == selected) ?? rooms.FirstOrDefault();

    /// <summary>A page adds or replaces messages by id, then drops the ids the server reports deleted.</summary>
    internal static void Merge(Dictionary<string, JsonElement> messages, JsonElement page)
    {
        foreach (JsonElement message in page.GetProperty("messages").EnumerateArray()) messages[message.GetProperty("id").GetString()!] = message.Clone();
        foreach (JsonElement deleted in page.GetProperty("deletedIds").EnumerateArray()) messages.Remove(deleted.GetString()!);
    }

    /// <summary>
    /// A refresh of the newest page cannot know about older pages already merged in, so once more
    /// than 100 messages are held the previous flag is kept.
    /// </summary>
    internal static bool OlderAvailable(string? before, int held, bool current, JsonElement page) => before is null && held > 100 ? current : page.GetProperty("hasMore").GetBoolean();

    /// <summary>Oldest id is the cursor for the next older page; null when no messages are held. Ids sort as numbers.</summary>
    internal static string? Oldest(IEnumerable<string> ids) => ids.OrderBy(ulong.Parse).FirstOrDefault();

    /// <summary>
    /// Every filter is always sent, even when empty. For example, the query "a b" gives
    /// "&amp;search=a%20b&amp;author=&amp;from=&amp;to=". "around" is added only while a jump is
    /// under way.
    /// </summary>
    internal static string Filters(string search, string author, string from, string to, string? around) => "&search=" + Uri.EscapeDataString(search) + "&author=" + Uri.EscapeDataString(author) + "&from=" + Uri.EscapeDataString(from) + "&to=" + Uri.EscapeDataString(to) + (around is null ? "" : "&around=" + around);

    /// <summary>An empty date field means that side has no bound; otherwise it must be a real ГГГГ-ММ-ДД date.</summary>
    internal static bool ValidDate(string value) => value.Length == 0 || DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>
    /// A room's notice mode: "all" notifies every new message, "none" nothing, and "default" or
    /// "mentions" only personal mentions. A message already in view (open room, scrolled to the
    /// bottom, launcher active) never notifies.
    /// </summary>
    internal static bool NotificationAllowed(string mode, bool personal, bool currentlyRead) => !currentlyRead && mode switch { "all" => true, "none" => false, _ => personal };

    /// <summary>
    /// Mentions go in first with personal set to true. Activity adds only keys that are not
    /// already present, so a message that is both a mention and activity keeps personal set to
    /// true. Keys look like "room:id".
    /// </summary>
    internal static Dictionary<string, (JsonElement message, bool personal)> Candidates(JsonElement mentions, JsonElement data)
    {
        var candidates = new Dictionary<string, (JsonElement message, bool personal)>();
        foreach (JsonElement mention in mentions.EnumerateArray()) candidates[mention.GetProperty("room").GetString() + ":" + mention.GetProperty("id").GetString()] = (mention, true);
        if (data.TryGetProperty("activity", out JsonElement activity))
            foreach (JsonElement message in activity.EnumerateArray())
            {
                string key = message.GetProperty("room").GetString() + ":" + message.GetProperty("id").GetString();
                if (!candidates.ContainsKey(key)) candidates[key] = (message, false);
            }
        return candidates;
    }

    /// <summary>The "preferences" answer: one entry per room the user changed; missing fields keep the defaults.</summary>
    internal static IEnumerable<(string Room, string Mode, bool Desktop, bool Sound)> Preferences(JsonElement data) =>
        data.GetProperty("preferences").EnumerateArray().Select(p => (p.GetProperty("room").GetString()!,
            p.TryGetProperty("mode", out var mode) ? mode.GetString() ?? "default" : "default",
            !p.TryGetProperty("desktop", out var desktop) || desktop.GetBoolean(), p.TryGetProperty("sound", out var sound) && sound.GetBoolean()));

    /// <summary>
    /// The mention picker opens while the caret ends an "@name" word: the @ starts the text or
    /// follows white space, and the name so far is at most 32 letters, digits, _ or -. Start is
    /// the index of the @, or -1 when there is nothing to complete.
    /// </summary>
    internal static (int Start, string Query) MentionQuery(string text, int caret)
    {
        int start = caret;
        while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] is '_' or '-')) start--;
        if (start == 0 || text[start - 1] != '@' || caret - start > 32 || start > 1 && !char.IsWhiteSpace(text[start - 2])) return (-1, "");
        return (start - 1, text[start..caret]);
    }

    /// <summary>
    /// A row continues the previous one (no avatar, no heading) when the same author wrote it
    /// within five minutes and it is not a reply.
    /// </summary>
    internal static bool Grouped(JsonElement previous, JsonElement message)
    {
        static string Author(JsonElement m) => m.TryGetProperty("authorId", out var id) ? id.GetInt64().ToString(CultureInfo.InvariantCulture) : m.GetProperty("author").GetString() ?? "";
        if (Author(previous) != Author(message) || message.TryGetProperty("reply", out var reply) && reply.ValueKind == JsonValueKind.Object) return false;
        var gap = DateTime.Parse(message.GetProperty("createdAt").GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) - DateTime.Parse(previous.GetProperty("createdAt").GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        return gap >= TimeSpan.Zero && gap < TimeSpan.FromMinutes(5);
    }

    /// <summary>The unread divider goes before the first message past the room's read marker; a room never read (0) has none.</summary>
    internal static string? FirstUnread(IEnumerable<string> orderedIds, ulong read) => read == 0 ? null : orderedIds.FirstOrDefault(id => ulong.Parse(id) > read);

    /// <summary>The sticker code a message carries, if any.</summary>
    internal static string? Sticker(JsonElement message) => message.TryGetProperty("sticker", out var sticker) && sticker.ValueKind == JsonValueKind.String ? sticker.GetString() : null;

    /// <summary>The screenshots attached to a message (the upload answers' id and name).</summary>
    internal static IEnumerable<(string Id, string Name)> Screens(JsonElement message) =>
        message.TryGetProperty("attachments", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(a => (a.GetProperty("id").GetString()!, a.TryGetProperty("name", out var name) ? name.GetString() ?? "Скриншот" : "Скриншот")).ToArray() : [];

    /// <summary>
    /// If adding this screenshot would push the cache over 32 MiB (33,554,432 bytes), the whole
    /// cache is dropped first. For example, 30 MiB cached plus a 3 MiB image leaves only the 3 MiB
    /// image. An image larger than the limit is still stored.
    /// </summary>
    internal static void Remember(Dictionary<string, byte[]> cache, string key, byte[] bytes)
    {
        if (cache.Values.Sum(item => item.LongLength) + bytes.Length > 32L * 1024 * 1024) cache.Clear();
        cache[key] = bytes;
    }
}
