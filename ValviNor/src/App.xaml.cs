/*
 * Keeps a per-account list of recognised game chat events in memory and stores it as JSON in the
 * phone-book folder, with a second file holding the ids already uploaded. BindAccount must be
 * called with a positive id first; until then the observe methods do nothing. Parse classifies one
 * raw chat line, and Observe turns a matching line into an Entry. ObserveRestart,
 * ObserveClubEvents and Merge add entries from elsewhere, after checking for duplicates or
 * validating them. Pending hands out a size-limited batch of entries that are not yet uploaded,
 * and Uploaded records their ids; Revision rises whenever the rows change or an account is bound,
 * so readers can tell when to refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace ValviNor;

internal sealed class GameHistory
{
    /// <summary>
    /// For the kinds ads, events, nickname and restarts, Owner is ignored when matching and
    /// filtering, so those entries are shared by everyone on a server.
    /// </summary>
    internal sealed record Entry(string Id, string Kind, string Server, string Owner, string Text,
        string Clock, DateTimeOffset At, string? Mask = null, string? GroupId = null,
        int RepeatCount = 1, DateTimeOffset? FirstAt = null);
    internal static readonly GameHistory Shared = new();
    private readonly List<Entry> rows = [];
    /// <summary>
    /// Ids confirmed as uploaded, stored in AckPath; Pending skips these.
    /// </summary>
    private readonly HashSet<string> uploaded = [];
    /// <summary>
    /// Zero means no account is bound, and every adding method then returns without doing anything.
    /// </summary>
    private long account;
    /// <summary>
    /// Set when the history file can be neither read nor moved aside; Save then keeps the data in
    /// memory only.
    /// </summary>
    private bool unreadable;
    internal event Action<Entry>? Added;
    internal string Status { get; set; } = "Новые события сохраняются автоматически, пока запущен лаунчер.";
    internal int Revision { get; private set; }
    internal GameAccounts.Profile? LastPlayer { get; private set; }
    private string FilePath => Path.Combine(Settings.PhoneBookFolder, $"game-history-{account}.json");
    private string AckPath => FilePath + ".uploaded";
    internal void BindAccount(long id)
    {
        // Binding the same id again keeps the current state and does not reload the files.
        if (id <= 0 || account == id) return;
        account = id; rows.Clear(); uploaded.Clear(); LastPlayer = null; unreadable = false;
        // A history file that exists but cannot be read is moved aside to .unreadable, so saving does
        // not overwrite it; one that cannot be moved (locked) is not saved over while this account is bound.
        try { rows.AddRange(System.Text.Json.JsonSerializer.Deserialize<Entry[]>(File.ReadAllText(FilePath)) ?? []); }
        catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            if (File.Exists(FilePath)) try { File.Move(FilePath, FilePath + ".unreadable", true); } catch (Exception moveError) when (moveError is IOException or UnauthorizedAccessException) { unreadable = true; }
        }
        // A missing or broken ack file leaves the uploaded set empty, so earlier entries are
        // offered for upload again.
        try { foreach (var entryId in System.Text.Json.JsonSerializer.Deserialize<string[]>(File.ReadAllText(AckPath)) ?? []) uploaded.Add(entryId); }
        catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
        // Stored pavilion and robbery owners are resolved again through GameIdentities at their
        // own timestamps, so renames learned since saving are applied.
        for (var index = 0; index < rows.Count; index++)
            if (rows[index].Kind is "pavilion" or "robbery")
                rows[index] = rows[index] with { Owner = GameIdentities.Resolve(rows[index].Server, rows[index].Owner, rows[index].At) };
        Revision++;
    }
    internal static (string Kind, string Text, string Clock)? Parse(string line)
    {
        if (line.Length > 8192) return null;
        // Removes tags of 6 to 8 hex digits in braces before any matching is done.
        var text = System.Text.RegularExpressions.Regex.Replace(line, @"\{[a-fA-F0-9]{6,8}\}", "").Trim();
        // Both "[12:34:56] text" and "12:34:56 text" give the clock "12:34:56", and the timestamp
        // is cut off the text.
        var time = System.Text.RegularExpressions.Regex.Match(text, @"^\[?(?<time>(?:[01]\d|2[0-3]):[0-5]\d:[0-5]\d)\]?\s+");
        var clock = time.Success ? time.Groups["time"].Value : "";
        if (time.Success) text = text[time.Length..];
        // Runs of whitespace are collapsed to single spaces, so the 4096-character limit below
        // applies to the normalised text.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
        if (text.Length > 4096) return null;
        // Matches a line like "[Разное] … | Отправил: Name (тел. 123)", with an optional [VIP]
        // prefix; case is ignored.
        if (System.Text.RegularExpressions.Regex.IsMatch(text,
            @"^(?:\[VIP\]\s*)?\[(?:Разное|Транспорт|Недвижимость|Услуги|Работа|Бизнес)\]\s+.+\|\s*Отправил:\s*.+\(тел\.\s*\d+\)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return ("ads", text, clock);
        if (System.Text.RegularExpressions.Regex.IsMatch(text,
            @"^[A-Za-z][A-Za-z0-9_]{2,31} сменил ник на [A-Za-z][A-Za-z0-9_]{2,31}(?: \([^()\r\n]{1,80}\))?\.?$"))
            return ("nickname", text, clock);
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^Мероприятие «[^»]{1,80}» .{1,1000}$"))
            return ("events", text, clock);
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^[A-Za-z][A-Za-z0-9_]{2,31} (?:купил в Вашем павильоне|продал Вашему павильону) .+ за .+ руб\.$"))
            return ("pavilion", text, clock);
        // Robbery notices are matched by exact text, so any change in wording goes unrecognised.
        if (text is "Ваш дом был ограблен, поэтому некоторые функции дома могут не работать до восстановления"
            or "Вы можете восстановить свой дом в агентстве недвижимости"
            or "Ваш дом поврежден после ограбления, майнинг-ферма отключена до ремонта")
            return ("robbery", text, clock);
        return null;
    }
    internal void Observe(string line, string source)
    {
        // Requires a bound account, a current profile and a recognised line.
        if (account <= 0 || GameAccounts.Current is not { } profile || Parse(line) is not var (kind, text, clock)) return;
        LastPlayer = profile;
        // The id is the uppercase 64-hex SHA-256 of source, not of the line, so the same source is
        // recorded only once; this is also the format ObserveClubEvents demands.
        var id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source)));
        if (rows.Any(x => x.Id == id)) return;
        var at = DateTimeOffset.UtcNow; string? mask = null;
        // The mask is taken from the old name first, then the new one, and the rename is passed to
        // GameIdentities before the owner is resolved.
        if (kind == "nickname" && System.Text.RegularExpressions.Regex.Match(text, @"^(\S+) сменил ник на (\S+)") is { Success: true } rename)
        {
            mask = SmsDialogs.Shared.KnownMask(profile.Server, rename.Groups[1].Value)
                ?? SmsDialogs.Shared.KnownMask(profile.Server, rename.Groups[2].Value);
            GameIdentities.Apply(new(profile.Server, rename.Groups[1].Value, rename.Groups[2].Value, at, mask));
        }
        var entry = new Entry(id, kind, profile.Server, GameIdentities.Resolve(profile.Server, profile.Nickname, at), text, clock, at, mask);
        // Listeners on Added are called only after the row has been saved and Revision has risen.
        rows.Add(entry); Save(); Revision++; Added?.Invoke(entry);
    }
    internal void RenameOwner(string server, string oldName, string newName, DateTimeOffset at)
    {
        // Rows up to 10 seconds after the rename are renamed as well; with a rename at 12:00:00, a
        // row at 12:00:08 changes but one at 12:00:11 does not.
        for (var index = 0; index < rows.Count; index++)
            if (rows[index].Server == server && rows[index].Kind is "pavilion" or "robbery"
                && rows[index].Owner.Equals(oldName, StringComparison.OrdinalIgnoreCase)
                && rows[index].At <= at.AddSeconds(10))
                rows[index] = rows[index] with { Owner = newName };
        // Saves and raises Revision even when no row matched.
        Save(); Revision++;
    }
    internal void ObserveRestart(Entry row)
    {
        if (account <= 0 || rows.Any(x => x.Id == row.Id)) return;
        rows.Add(row); Save(); Revision++;
    }
    internal void ObserveClubEvents(System.Text.Json.JsonElement collection)
    {
        if (account <= 0 || collection.ValueKind != System.Text.Json.JsonValueKind.Array) return;
        var changed = false;
        foreach (var item in collection.EnumerateArray())
        {
            // Any item missing a field or having the wrong type is skipped; its text must parse as
            // an event and carry a reward.
            if (item.ValueKind != System.Text.Json.JsonValueKind.Object
                || !item.TryGetProperty("id", out var idElement) || idElement.ValueKind != System.Text.Json.JsonValueKind.String
                || !System.Text.RegularExpressions.Regex.IsMatch(idElement.GetString() ?? "", "^[A-F0-9]{64}$")
                || !item.TryGetProperty("server", out var serverElement)
                || serverElement.ValueKind != System.Text.Json.JsonValueKind.String
                || !PhoneBook.Servers.Contains(serverElement.GetString() ?? "")
                || !item.TryGetProperty("owner", out var ownerElement)
                || ownerElement.ValueKind != System.Text.Json.JsonValueKind.String
                || !PhoneBook.KnownNickname(ownerElement.GetString() ?? "")
                || !item.TryGetProperty("text", out var textElement)
                || textElement.ValueKind != System.Text.Json.JsonValueKind.String
                || Parse(textElement.GetString() ?? "") is not ("events", var text, _)
                || ComputerClubEvent.ParseReward(text) is null
                || !item.TryGetProperty("at", out var atElement)
                || atElement.ValueKind != System.Text.Json.JsonValueKind.Number
                || !atElement.TryGetInt64(out var observedAt))
                continue;
            // Accepts times up to 3 seconds in the future and up to 604,800,000 ms (7 days) in the
            // past.
            var skew = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - observedAt;
            if (skew < -3000 || skew > 604_800_000 || rows.Any(x => x.Id == idElement.GetString())) continue;
            // Incoming events have no clock text, so the Clock field stays empty.
            rows.Add(new Entry(idElement.GetString()!, "events", serverElement.GetString()!,
                ownerElement.GetString()!, text, "", DateTimeOffset.FromUnixTimeMilliseconds(observedAt)));
            changed = true;
        }
        if (changed) { Save(); Revision++; }
    }
    internal Entry[] Pending()
    {
        // A batch holds at most 50 rows and 90,000 bytes of serialized JSON; with 2,000-byte rows,
        // 45 fit and the 46th stops the loop.
        var result = new List<Entry>(); var bytes = 0;
        foreach (var row in rows.Where(x => !uploaded.Contains(x.Id)).Take(50))
        {
            var size = Encoding.UTF8.GetByteCount(System.Text.Json.JsonSerializer.Serialize(row));
            if (bytes + size > 90_000) break;
            result.Add(row); bytes += size;
        }
        return [.. result];
    }
    internal void Uploaded(IEnumerable<Entry> batch)
    {
        foreach (var row in batch) uploaded.Add(row.Id);
        try
        {
            Directory.CreateDirectory(Settings.PhoneBookFolder);
            // Only ids still present in rows are written, so ids of trimmed rows drop out; writing
            // to .tmp and then moving it keeps a half-written file from replacing the previous
            // one.
            File.WriteAllText(AckPath + ".tmp", System.Text.Json.JsonSerializer.Serialize(uploaded.Where(id => rows.Any(x => x.Id == id))));
            File.Move(AckPath + ".tmp", AckPath, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
    internal void Merge(IEnumerable<Entry> batch)
    {
        foreach (var row in batch)
        {
            // A row is skipped if its id exists, or if it matches an existing row on kind, server,
            // text and clock, plus owner for owner-bearing kinds, within 30 seconds.
            if (!rows.Any(y => y.Id == row.Id || (y.Kind == row.Kind && y.Server == row.Server
                && (row.Kind is "ads" or "events" or "nickname" or "restarts" || y.Owner.Equals(row.Owner, StringComparison.OrdinalIgnoreCase))
                && y.Text == row.Text && y.Clock == row.Clock && Math.Abs((y.At - row.At).TotalSeconds) < 30)))
                rows.Add(row);
            // Every merged row is marked as uploaded, even one skipped as a duplicate.
            uploaded.Add(row.Id);
        }
        Save(); Revision++;
    }
    /// <summary>
    /// Returns rows newest first; the shared kinds ignore the owner argument.
    /// </summary>
    internal Entry[] History(string kind, string server, string owner) => rows
        .Where(x => x.Kind == kind && x.Server == server && (kind is "ads" or "events" or "nickname" or "restarts"
            || x.Owner.Equals(owner, StringComparison.OrdinalIgnoreCase)))
        .OrderByDescending(x => x.At).ToArray();
    /// <summary>
    /// Lists each distinct server and owner pair, taken only from pavilion, robbery and other
    /// owner-bearing kinds.
    /// </summary>
    internal (string Server, string Nickname)[] Profiles() => rows
        .Where(x => x.Kind is not ("ads" or "events" or "nickname" or "restarts")).Select(x => (x.Server, x.Owner)).Distinct().ToArray();
    private void Save()
    {
        // Drops the oldest rows from the front to keep 20,000; this trim happens even when the
        // file is not written.
        if (rows.Count > 20_000) rows.RemoveRange(0, rows.Count - 20_000);
        if (unreadable) return;
        try
        {
            Directory.CreateDirectory(Settings.PhoneBookFolder);
            File.WriteAllText(FilePath + ".tmp", System.Text.Json.JsonSerializer.Serialize(rows));
            File.Move(FilePath + ".tmp", FilePath, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
