/*
 * Keeps a per-server book of nickname and phone pairs taken from chat lines, and saves it as two
 * JSON files: the full book and a queue of entries waiting for upload. Observe runs a line through
 * Parse, and Upsert files the result, replacing older entries on that server that share its phone
 * or nickname. Save then writes both files and Changed fires. Uploaded clears sent entries from
 * the queue, and Merge and MergeSnapshot fold in outside batches. ObserveServer and Observe forget
 * the remembered server whenever the process id changes.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValviNor;

internal sealed class PhoneBook
{
    private PhoneBook()
    {
        try
        {
            // Entries are applied oldest first, so Upsert's rule that a newer conflicting entry
            // wins keeps the latest one. Queue is false, so loading queues nothing. A read or
            // parse failure leaves the book empty.
            foreach (var c in (JsonSerializer.Deserialize<List<Contact>>(File.ReadAllText(FilePath)) ?? []).OrderBy(x => x.Seen))
                Upsert(c, false);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        try
        {
            // A queued entry comes back only if it was seen within the last 29 days, is valid, and
            // is record-equal to what the book holds under its key. Entries that lost a conflict
            // during loading therefore stay unqueued.
            foreach (var c in JsonSerializer.Deserialize<List<Contact>>(File.ReadAllText(PendingPath)) ?? [])
                if (c.Seen > DateTimeOffset.UtcNow.AddDays(-29) && Valid(c) && contacts.GetValueOrDefault(Key(c)) == c)
                    pending[Key(c)] = c;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
    }

    internal static readonly string[] Servers = GameServers.All.Select(x => x.Name).ToArray();
    internal static readonly PhoneBook Shared = new();
    /// <summary>
    /// Both maps are keyed by Key, "server:phone", case-insensitively. Pending holds a subset of
    /// contacts that still need uploading.
    /// </summary>
    private readonly Dictionary<string, Contact> contacts = new(StringComparer.OrdinalIgnoreCase), pending = new(StringComparer.OrdinalIgnoreCase);
    internal string SearchQuery { get; set; } = "";
    internal string Status { get; set; } = "Ожидание сервера из CEF";
    internal sealed record Contact(string Server, string Nickname, string Phone, DateTimeOffset Seen, string? Mask = null);
    private static string FilePath => Path.Combine(Settings.PhoneBookFolder, "phone-book.json");
    private static string PendingPath => Path.Combine(Settings.PhoneBookFolder, "phone-book-pending.json");
    private static string Key(Contact item) => $"{item.Server}:{item.Phone}";
    private string? server;
    private int processId;
    private long serverSeen;

    internal event Action? Changed;
    internal string? ManualServer { get; set; }
    internal event Action? SyncRequested;
    internal void RequestSync() => SyncRequested?.Invoke();
    internal string? CurrentServer => ManualServer ?? server;
    /// <summary>The server the game reported through CEF; the manual choice only filters the list.</summary>
    internal string? GameServer => server;

    internal void ObserveServer(string? value, int pid)
    {
        // A new process id means a new game session, so the previous server is dropped before
        // anything else happens.
        if (pid != processId) { server = null; serverSeen = 0; processId = pid; }
        var found = value?.ToUpperInvariant();
        // The name is upper-cased and accepted only if it is in Servers. Any other value leaves
        // the current server as it was.
        if (found is not null && Servers.Contains(found)) { server = found; serverSeen = Environment.TickCount64; }
    }
    internal void Observe(string line, int pid)
    {
        if (pid != processId) { server = null; serverSeen = 0; processId = pid; }
        // The account's server takes priority over the CEF-reported one. If neither is known the
        // line is ignored, because a contact cannot be filed without a server.
        var realm = GameAccounts.Current?.Server ?? server;
        if (realm is null || Parse(line) is not var (nick, phone)) return;
        Upsert(new Contact(realm, nick, phone, DateTimeOffset.UtcNow), true); Save(); Changed?.Invoke();
    }
    internal static (string Nickname, string Phone)? Parse(string line)
    {
        // Lines over 8192 characters are rejected before any regex runs.
        if (line.Length > 8192) return null;
        // Removes colour tags of six to eight hex digits in braces, such as "{FFFFFF}", so they
        // cannot break the anchored patterns.
        line = Regex.Replace(line, @"\{[0-9a-fA-F]{6,8}\}", "");
        var match = Ad.Match(line);
        if (!match.Success) match = Sms.Match(line);
        // Ad is tried before Sms. A matched nickname must also pass KnownNickname, so "Masked_12"
        // or "Unknown" yields null.
        return match.Success && KnownNickname(match.Groups["nick"].Value)
            ? (match.Groups["nick"].Value, match.Groups["phone"].Value)
            : null;
    }
    internal static bool KnownNickname(string name) => Regex.IsMatch(name, @"^[A-Za-z][A-Za-z0-9_]{2,31}$") &&
        !Regex.IsMatch(name, @"^(?:Unknown|Anonymous|Masked)(?:[_ ]?[0-9]+)?$", RegexOptions.IgnoreCase);
    internal void Rename(string realm, string oldName, string newName, DateTimeOffset at)
    {
        // Entries under the old name count as stale if they were seen up to ten seconds after the
        // rename. ToArray takes a snapshot because the loop removes from the dictionary.
        foreach (var stale in contacts.Values.Where(x => x.Server == realm && x.Nickname.Equals(oldName, StringComparison.OrdinalIgnoreCase) && x.Seen <= at.AddSeconds(10)).ToArray())
        {
            var existing = contacts.Values.FirstOrDefault(x => x.Server == realm && x.Nickname.Equals(newName, StringComparison.OrdinalIgnoreCase) && x.Seen > at);
            contacts.Remove(Key(stale)); pending.Remove(Key(stale));
            // If the new name already has an entry seen after the rename, the stale entry is just
            // dropped. Otherwise it is re-added and queued under the new name, with the later of
            // the two times.
            if (existing is null) Upsert(stale with { Nickname = newName, Seen = at > stale.Seen ? at : stale.Seen }, true);
        }
        Save(); Changed?.Invoke();
    }
    private static bool Valid(Contact item) => Servers.Contains(item.Server) &&
        KnownNickname(item.Nickname) && Regex.IsMatch(item.Phone, "^[0-9]{1,10}$");
    private bool Upsert(Contact item, bool queue = false)
    {
        if (!Valid(item)) return false;
        item = item with { Nickname = GameIdentities.Resolve(item.Server, item.Nickname, item.Seen) };
        // A conflict is any entry on the same server with the same phone or the same nickname
        // (ignoring case).
        var conflicts = contacts.Values.Where(x => x.Server == item.Server && (x.Phone == item.Phone || x.Nickname.Equals(item.Nickname, StringComparison.OrdinalIgnoreCase))).ToArray();
        // One newer conflict rejects the whole item. With A (phone 123, seen at 5) stored, an item
        // with phone 123 seen at 3 is dropped, while one seen at 7 replaces A.
        if (conflicts.Any(x => x.Seen > item.Seen)) return false;
        foreach (var stale in conflicts)
        {
            contacts.Remove(Key(stale));
            // A queued conflict is unqueued only if it is not newer than the item.
            if (pending.TryGetValue(Key(stale), out var old) && old.Seen <= item.Seen) pending.Remove(Key(stale));
        }
        contacts[Key(item)] = item;
        if (queue) pending[Key(item)] = item;
        return true;
    }
    internal Contact[] Search(string realm, string query) => contacts.Values
        .Where(x => x.Server == realm && Matches(x, query)).OrderBy(x => x.Nickname).ToArray();
    private static bool Matches(Contact contact, string query)
    {
        query = query.Trim();
        if (contact.Nickname.Contains(query, StringComparison.OrdinalIgnoreCase) || contact.Phone.Contains(query))
            return true;
        var identity = SmsDialogs.Shared.ContactIdentity(contact.Server, contact.Phone, contact.Nickname);
        // A stored Mask takes priority over the one derived from the identity.
        var mask = contact.Mask ?? SmsDialogs.IdentityMask(identity);
        // Strips a leading "маска", "№" or "#", so "маска №12" is compared against the mask as
        // "12".
        var maskQuery = Regex.Replace(query, @"^(?:маска\s*)?[№#]?\s*", "", RegexOptions.IgnoreCase);
        return identity.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            (maskQuery.Length > 0 && mask.Contains(maskQuery, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Builds the same "server:phone" key as Key.
    /// </summary>
    internal Contact? Find(string realm, string phone) => contacts.GetValueOrDefault(realm + ":" + phone);
    /// <summary>
    /// Returns at most 100 queued entries per call.
    /// </summary>
    internal Contact[] Pending() => [.. pending.Values.Take(100)];
    internal void Uploaded(IEnumerable<Contact> batch)
    {
        // An entry leaves the queue only if it is unchanged since it was sent. One updated
        // meanwhile stays queued for the next batch.
        foreach (var item in batch) if (pending.GetValueOrDefault(Key(item)) == item) pending.Remove(Key(item));
        Save();
    }
    internal void Merge(IEnumerable<Contact> batch)
    {
        // Oldest first, so the newest entry wins conflicts. Queue is false, so incoming entries
        // are not queued back for upload.
        foreach (var item in batch.OrderBy(x => x.Seen)) Upsert(item);
        Save(); Changed?.Invoke();
    }
    internal void MergeSnapshot(string realm, string query, IEnumerable<Contact> batch, DateTimeOffset requestedAt)
    {
        var items = batch.Where(Valid).ToArray();
        var keys = items.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Removes local entries on this server that were seen no later than the request, match the
        // query, are missing from the snapshot and are not queued. Unsent local entries therefore
        // survive.
        foreach (var stale in contacts.Values.Where(x => x.Server == realm && x.Seen <= requestedAt && Matches(x, query) && !keys.Contains(Key(x)) && !pending.ContainsKey(Key(x))).ToArray())
            contacts.Remove(Key(stale));
        Merge(items);
    }
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Settings.PhoneBookFolder);
            // Each file is written to a .tmp file and then moved over the old one, so a partly
            // written file never replaces the previous one.
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(contacts.Values));
            File.Move(FilePath + ".tmp", FilePath, true);
            File.WriteAllText(PendingPath + ".tmp", JsonSerializer.Serialize(pending.Values));
            File.Move(PendingPath + ".tmp", PendingPath, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Status = "Не удалось сохранить телефонную книгу"; }
    }
    /// <summary>
    /// Matches an optional bracketed time, an optional [VIP], a bracketed Cyrillic heading, then "|
    /// Отправил: nick (тел. phone)" at the end of the line.
    /// </summary>
    private static readonly Regex Ad = new(@"^(?:\[[0-9: ]{5,12}\]\s*)?(?:\[VIP\]\s*)?\[[А-Яа-яЁё ]{2,32}\].*?\|\s*Отправил:\s*(?<nick>[A-Za-z][A-Za-z0-9_]{2,31})\s*\(тел\.\s*(?<phone>[0-9]{1,10})\)\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches an optional short bracketed prefix, "SMS:", then a recipient or sender nickname with
    /// "[т. phone]" at the end of the line.
    /// </summary>
    private static readonly Regex Sms = new(@"^(?:\[[^\]\r\n]{1,24}\]\s*)?SMS:.*?\|\s*(?:Получатель|Отправитель):\s*(?<nick>[A-Za-z][A-Za-z0-9_]{2,31})\s*\[т\.\s*(?<phone>[0-9]{1,10})\]\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
