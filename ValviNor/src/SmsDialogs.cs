using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValviNor;

/// <summary>SMS and call history of the signed-in game profiles, read from the chat log and kept per account.</summary>
internal sealed class SmsDialogs
{
    internal sealed record Message(string Id, string Kind, string Server, string Owner, string Nickname, string Phone,
        string Text, bool Outgoing, DateTimeOffset At);
    /// <summary>One contact's dialog as the list template binds it.</summary>
    internal sealed record Conversation(string Server, string Nickname, string Phone, DateTimeOffset At, int Unread, string Identity, string Last)
    {
        public string DisplayName => IdentityName(Identity);
        public string Mask => IdentityMask(Identity);
        public bool HasMask => Mask.Length > 0;
        public bool HasUnread => Unread > 0;
        public string Badge => Unread > 99 ? "99+" : Unread.ToString();
        public string Details => $"{Phone} · {Last}";
    }
    private sealed record Store(List<Message> Rows, List<string> Uploaded, Dictionary<string, DateTimeOffset> Read);
    internal static readonly SmsDialogs Shared = new();
    private List<Message> rows = [];
    private HashSet<string> uploaded = [];
    private Dictionary<string, DateTimeOffset> read = [];
    private long account;
    internal event Action<Message>? Added;
    /// <summary>Raised by Open; the phone book asks its shell for page 12, and the dialogs view takes <see cref="Opening"/>.</summary>
    internal event Action? OpenRequested;
    internal PhoneBook.Contact? Opening { get; set; }
    internal int Revision { get; private set; }
    private string FilePath => Path.Combine(Settings.PhoneBookFolder, $"dialogs-{account}.json");

    internal void BindAccount(long id)
    {
        // Like GameHistory: non-positive ids and the bound account are ignored; another id reloads.
        if (id <= 0 || account == id) return;
        account = id; rows = []; uploaded = []; read = [];
        try
        {
            if (JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) is { } store)
            { rows = store.Rows ?? []; uploaded = [.. store.Uploaded ?? []]; read = store.Read ?? []; }
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { }
        Revision++;
    }
    /// <summary>"SMS: text | Получатель/Отправитель: Nick [т. 123]" and "Входящий/Исходящий звонок … Nick [т. 123]".</summary>
    internal static (string Kind, string Nickname, string Phone, string Text, bool Outgoing)? Parse(string line)
    {
        if (line.Length > 8192) return null;
        line = Regex.Replace(line, @"\{[0-9a-fA-F]{6,8}\}", "").Trim();
        if (Sms.Match(line) is { Success: true } sms && PhoneBook.KnownNickname(sms.Groups["nick"].Value) && sms.Groups["text"].Value.Length > 0)
            return ("sms", sms.Groups["nick"].Value, sms.Groups["phone"].Value, sms.Groups["text"].Value, sms.Groups["dir"].Value == "Получатель");
        if (Call.Match(line) is { Success: true } call && PhoneBook.KnownNickname(call.Groups["nick"].Value))
            return call.Groups["dir"].Value == "Входящий"
                ? ("call", call.Groups["nick"].Value, call.Groups["phone"].Value, "↙ Входящий звонок", false)
                : ("call", call.Groups["nick"].Value, call.Groups["phone"].Value, "↗ Исходящий звонок", true);
        return null;
    }
    internal void Observe(string line, string source)
    {
        if (account <= 0 || GameAccounts.Current is not { } profile || Parse(line) is not var (kind, nickname, phone, text, outgoing)) return;
        // The id is made as GameHistory makes it: the same source line gives the same id.
        var id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source)));
        if (rows.Any(x => x.Id == id)) return;
        var at = DateTimeOffset.UtcNow;
        var message = new Message(id, kind, profile.Server, GameIdentities.Resolve(profile.Server, profile.Nickname, at), nickname, phone, text, outgoing, at);
        rows.Add(message); Save(); Revision++; Added?.Invoke(message);
    }
    internal void RenameOwner(string server, string oldName, string newName, DateTimeOffset at)
    {
        for (var index = 0; index < rows.Count; index++)
            if (rows[index].Server == server && rows[index].Owner.Equals(oldName, StringComparison.OrdinalIgnoreCase) && rows[index].At <= at.AddSeconds(10))
                rows[index] = rows[index] with { Owner = newName };
        Save(); Revision++;
    }
    internal string? KnownMask(string server, string nickname) => GameIdentities.Mask(server, nickname);
    /// <summary>"[маска №12] Nick" when a mask is known for the contact, else the current name.</summary>
    internal string ContactIdentity(string server, string phone, string nickname)
    {
        var contact = PhoneBook.Shared.Find(server, phone);
        var name = GameIdentities.Resolve(server, nickname, contact?.Seen ?? DateTimeOffset.MinValue);
        return (KnownMask(server, name) ?? contact?.Mask) is { Length: > 0 } mask ? $"[маска №{mask}] {name}" : name;
    }
    internal static string IdentityMask(string identity) => Regex.Match(identity, @"^\[маска (№\d{1,15})\] ") is { Success: true } m ? m.Groups[1].Value : "";
    internal static string IdentityName(string identity) => Regex.Replace(identity, @"^\[маска №\d{1,15}\] ", "");
    internal void Open(PhoneBook.Contact contact) { Opening = contact; OpenRequested?.Invoke(); }
    private static string ReadKey(string server, string owner, string phone) => $"{server}:{owner.ToLowerInvariant()}:{phone}";
    private IEnumerable<Message> Own(string server) => GameAccounts.Current is { } profile && profile.Server == server
        ? rows.Where(x => x.Server == server && x.Owner.Equals(profile.Nickname, StringComparison.OrdinalIgnoreCase)) : [];
    internal Conversation[] Conversations(string server, string query) => [.. Own(server).GroupBy(x => x.Phone).Select(group =>
    {
        var last = group.MaxBy(x => x.At)!;
        var since = read.GetValueOrDefault(ReadKey(server, last.Owner, last.Phone));
        var nickname = GameIdentities.Resolve(server, last.Nickname, last.At);
        return new Conversation(server, nickname, last.Phone, last.At, group.Count(x => !x.Outgoing && x.At > since),
            ContactIdentity(server, last.Phone, nickname), last.Text);
    }).Where(x => query.Length == 0 || x.Identity.Contains(query, StringComparison.OrdinalIgnoreCase) || x.Phone.Contains(query))
        .OrderByDescending(x => x.At)];
    internal Message[] History(string server, string phone) => [.. Own(server).Where(x => x.Phone == phone).OrderBy(x => x.At)];
    internal void MarkRead(string server, string phone)
    {
        // Only a newer incoming message moves the mark, so repeated calls from the view change nothing.
        if (Own(server).Where(x => x.Phone == phone && !x.Outgoing).MaxBy(x => x.At) is not { } last) return;
        var key = ReadKey(server, last.Owner, phone);
        if (read.GetValueOrDefault(key) >= last.At) return;
        read[key] = last.At; Save(); Revision++;
    }
    internal Message[] Pending() => [.. rows.Where(x => !uploaded.Contains(x.Id)).Take(50)];
    internal void Uploaded(IEnumerable<Message> batch)
    {
        foreach (var row in batch) uploaded.Add(row.Id);
        Save();
    }
    internal void Merge(IEnumerable<Message> batch)
    {
        // Rows from the server are kept once per id and never offered back by Pending.
        foreach (var row in batch)
        {
            if (rows.All(x => x.Id != row.Id)) rows.Add(row);
            uploaded.Add(row.Id);
        }
        Save(); Revision++;
    }
    private void Save()
    {
        if (account <= 0) return;
        if (rows.Count > 20_000) rows.RemoveRange(0, rows.Count - 20_000);
        try
        {
            Directory.CreateDirectory(Settings.PhoneBookFolder);
            var held = rows.Select(x => x.Id).ToHashSet();
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(new Store(rows, [.. uploaded.Where(held.Contains)], read)));
            File.Move(FilePath + ".tmp", FilePath, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
    private static readonly Regex Sms = new(@"^(?:\[[^\]\r\n]{1,24}\]\s*)?SMS:\s*(?<text>.*?)\s*\|\s*(?<dir>Получатель|Отправитель):\s*(?<nick>[A-Za-z][A-Za-z0-9_]{2,31})\s*\[т\.\s*(?<phone>[0-9]{1,10})\]\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Call = new(@"^(?:\[[^\]\r\n]{1,24}\]\s*)?(?<dir>Входящий|Исходящий) звонок[^\[\]|]*?\s(?<nick>[A-Za-z][A-Za-z0-9_]{2,31})\s*\[т\.\s*(?<phone>[0-9]{1,10})\]\.?\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
