/*
 * Turns restart signals into stored history entries and then into restart incidents. ParseChat
 * reads a timestamped in-game announcement as a warning Notice. ObserveChat stores that notice
 * through GameHistory.Shared.ObserveRestart under a SHA-256 id, and RecoverChat replays the tail
 * of a chat log through ObserveChat. Observe does the same for notices in a JSON array, after it
 * checks their id, server and fields. Group later reads the stored entries in time order and pairs
 * each warning with its restart. ObserveChat and RecoverChat do nothing until
 * GameAccounts.LastKnownServer is set.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValviNor;

/// <summary>Recognizes server restart announcements from chat and restart notices, and groups them into incidents.</summary>
internal static class ServerRestarts
{
    /// <summary>
    /// Holds the path plus server of the last finished recovery, so RecoverChat scans each log once
    /// per server.
    /// </summary>
    private static string recoveredChat = "";

    /// <summary>
    /// A warning at 18:00 for 18:02 with its restart, an unannounced restart at 20:00, and a
    /// next-day warning that has no restart yet.
    /// </summary>
    internal static GameHistory.Entry[] Samples() => [
        SampleEntry("warning", DateTimeOffset.Parse("2026-12-06T18:00:00Z"), new ServerRestarts.Notice("warning", 120, DateTimeOffset.Parse("2026-12-06T18:02:00Z")), "ROSE"),
        SampleEntry("restart", DateTimeOffset.Parse("2026-12-06T18:02:00Z"), new ServerRestarts.Notice("restart", null, null), "ROSE"),
        SampleEntry("unplanned", DateTimeOffset.Parse("2026-12-06T20:00:00Z"), new ServerRestarts.Notice("restart", null, null), "ROSE"),
        SampleEntry("waiting", DateTimeOffset.Parse("2026-12-07T18:00:00Z"), new ServerRestarts.Notice("warning", 300, DateTimeOffset.Parse("2026-12-07T18:05:00Z")), "ROSE")];

    /// <summary>Self-checks for chat parsing, restart grouping, deduplication and invalid notices.</summary>
    internal static void Check()
    {
        void Require(bool ok, string message) { if (!ok) throw new InvalidOperationException(message); }

        // The line carries only whole seconds, so the parsed time can trail reference by under a
        // second, which the 2-second tolerance covers.
        var reference = DateTimeOffset.Now;
        var clock = reference.ToString("HH:mm:ss");
        var warning = ParseChat($"[{clock}] Внимание! Сервер будет автоматически перезагружен через 10 минут", reference);
        Require(warning?.Item1.RemainingSeconds == 600 && Math.Abs((warning.Value.Item1.ExpectedAt!.Value - reference.AddMinutes(10)).TotalSeconds) < 2, "Chat restart countdown parse failed");
        Require(ParseChat($"[{clock}] Test_Player: Сервер будет автоматически перезагружен через 10 минут", reference) is null, "Player chat accepted as restart");
        Require(ParseChat($"[{clock}] Внимание! Сервер будет автоматически перезагружен через 99999 минут", reference) is null, "Invalid countdown accepted");

        var s = Samples();
        var groups = Group(s);
        // The first warning and its restart merge into one incident, so five sources reduce to
        // three incidents.
        Require(groups.Length == 3 && groups.Count(x => x.Restart != null) == 2, "Restart lifecycle grouping failed");
        Require(groups.Single(x => x.Restart?.Id == "restart").Warning?.Id == "warning", "Warning not linked to actual restart");
        Require(!groups.Single(x => x.Restart?.Id == "unplanned").Planned, "Unannounced restart classified planned");
        // A copy 3 seconds later falls inside the 90-second window around the paired restart and
        // adds nothing.
        Require(Group(s.Append(s[1] with { Id = "other-client", At = s[1].At.AddSeconds(3) })).Length == 3, "Duplicate collector created a restart");
        Require(Group(s.Append(s[1] with { Id = "other-server", Server = "SKY" })).Length == 4, "Different server merged");
        Require(Parse("{\"stage\":\"disconnected\"}") is null && Parse("invalid") is null, "Ordinary disconnect accepted as restart");
    }

    /// <summary>Parses only this protocol's small string; exact stage/time fields prevent ordinary game JSON aliasing.</summary>
    internal static Notice? Parse(string text)
    {
        try
        {
            // Case-insensitive binding accepts both the PascalCase keys from SampleEntry and
            // ObserveChat and the camelCase keys built in Observe.
            var notice = JsonSerializer.Deserialize<Notice>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A warning needs 0 to 86400 seconds and an expected time, and a restart must have
            // neither value; any other shape, including a JSON null, gives null.
            return notice?.Stage is "warning"
                && notice.RemainingSeconds is >= 0 and <= 86400
                && notice.ExpectedAt is not null ? notice
                : notice?.Stage is "restart" && notice.RemainingSeconds is null && notice.ExpectedAt is null ? notice : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Pairs an announcement with its actual restart and drops duplicates of the same warning or restart.</summary>
    internal static Incident[] Group(IEnumerable<GameHistory.Entry> source)
    {
        var result = new List<Incident>();
        // Time order lets a warning exist before the restart it announces is checked.
        foreach (var row in source.OrderBy(x => x.At))
        {
            var n = Parse(row.Text);
            if (n == null) continue;
            if (n.Stage == "warning")
            {
                // A warning whose expected time is within 15 seconds of an earlier announcement on
                // the same server counts as a duplicate, even when that incident is already
                // paired.
                var duplicate = result.FindLastIndex(x => x.First.Server == row.Server && x.Announcement?.ExpectedAt is { } expected && Math.Abs((expected - n.ExpectedAt!.Value).TotalSeconds) <= 15);
                if (duplicate < 0) result.Add(new Incident(row, row, null, n));
                continue;
            }
            // A restart joins the latest unpaired incident on its server whose warning came no
            // later than 5 seconds after it, and whose expected time lies within 10 minutes of it;
            // for example, the 18:02 sample pairs with the warning that expects 18:02.
            var existing = result.FindLastIndex(x => x.First.Server == row.Server && x.Restart is null && x.Warning?.At <= row.At.AddSeconds(5)
                && x.Announcement?.ExpectedAt is { } expectedStart && Math.Abs((row.At - expectedStart).TotalMinutes) <= 10);
            if (existing >= 0) result[existing] = result[existing] with { Restart = row };
            else if (!result.Any(x => x.First.Server == row.Server && x.Restart is { } real && Math.Abs((real.At - row.At).TotalSeconds) < 90)) result.Add(new Incident(row, null, row, null));
        }
        // Newest first, so a waiting warning sorts by its own time.
        return [.. result.OrderByDescending(x => x.Restart?.At ?? x.First.At)];
    }

    internal static (Notice, string)? ParseChat(string line, DateTimeOffset reference)
    {
        // Removes brace-wrapped codes of 6 to 8 hex digits so they don't break the anchored match.
        line = Regex.Replace(line, @"\{[a-fA-F0-9]{6,8}\}", "").Trim();
        // The whole line must be the timestamped system announcement, so a speaker name before the
        // text, as in Check's player line, fails.
        var match = Regex.Match(line, @"^\[(\d{2}:\d{2}:\d{2})\]\s*Внимание!\s*Сервер будет автоматически перезагружен через (\d{1,5})\s+(минут[ауы]?|секунд[ауы]?)\.?$", RegexOptions.IgnoreCase);
        if (!match.Success || !TimeSpan.TryParse(match.Groups[1].Value, out var clock) || clock.TotalHours >= 24 || !int.TryParse(match.Groups[2].Value, out var amount)) return null;
        // "10 минут" gives 10 × 60 = 600 seconds.
        var remaining = amount * (match.Groups[3].Value.StartsWith("минут", StringComparison.OrdinalIgnoreCase) ? 60 : 1);
        // Keeps the one-day limit that Parse applies, so 99999 minutes is rejected.
        if (remaining > 86400) return null;
        var day = reference.ToLocalTime();
        var baseExpected = new DateTimeOffset(day.Date.Add(clock), day.Offset);
        // The line has only a time of day, so the nearest of yesterday, today and tomorrow wins; a
        // 23:59:50 line read at 00:00:05 lands on the previous day.
        var expected = new[] { baseExpected.AddDays(-1), baseExpected, baseExpected.AddDays(1) }.MinBy(x => Math.Abs((x - reference).TotalSeconds));
        return (new Notice("warning", remaining, expected.AddSeconds(remaining)), match.Groups[1].Value);
    }

    /// <summary>Records a chat restart announcement for the connected server unless an equivalent warning is already known.</summary>
    internal static void ObserveChat(string line, DateTimeOffset? reference = null)
    {
        // Without a known server there is nothing to file the entry under.
        if (GameAccounts.LastKnownServer is not { } server) return;
        if (ParseChat(line, reference ?? DateTimeOffset.Now) is not { } parsed) return;
        // Subtracts the countdown to get back the moment of the announcement.
        var actual = parsed.Item1.ExpectedAt!.Value.AddSeconds(-parsed.Item1.RemainingSeconds!.Value);
        // Uses the same 15-second window as Group, so an announcement that is already stored is
        // not added again.
        if (GameHistory.Shared.History("restarts", server, "").Any(x => Parse(x.Text) is { Stage: "warning" } old && Math.Abs((old.ExpectedAt!.Value - parsed.Item1.ExpectedAt!.Value).TotalSeconds) <= 15)) return;
        // The id is fixed for the same server, moment and countdown, so re-reading a line gives
        // the same id; it is 64 uppercase hex characters, the form that Observe requires.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"restart-chat:{server}:{actual:O}:{parsed.Item1.RemainingSeconds}")));
        GameHistory.Shared.ObserveRestart(new GameHistory.Entry(id, "restarts", server, "", JsonSerializer.Serialize(parsed.Item1), parsed.Item2, actual));
    }

    internal static void RecoverChat(string path)
    {
        if (GameAccounts.LastKnownServer is not { } server || recoveredChat == path + server) return;
        try
        {
            using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Reads at most the last 256 KiB.
            file.Position = Math.Max(0, file.Length - 256 * 1024);
            var bytes = new byte[file.Length - file.Position];
            file.ReadExactly(bytes);
            // A read from the middle of the log starts after its first line break, so a character cut
            // by the 256 KiB boundary does not fail the strict decoding below.
            if (bytes.Length < file.Length) bytes = bytes[(Array.IndexOf(bytes, (byte)'\n') + 1)..];
            string text;
            // Strict UTF-8 throws on invalid bytes, and the bytes are then decoded as code page
            // 1251, which needs the registered provider.
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); text = Encoding.GetEncoding(1251).GetString(bytes); }
            var now = DateTimeOffset.Now;
            foreach (var line in text.Split('\n'))
            {
                // Replays only announcements whose expected restart lies from 24 hours ahead to 2
                // hours in the past; passing the same now keeps ObserveChat's parse the same.
                if (ParseChat(line, now) is { } parsed && now - parsed.Item1.ExpectedAt!.Value is var age && age.TotalHours is >= -24 and <= 2) ObserveChat(line, now);
            }
            // It is set only after a full read, so an IO failure leaves the next call free to
            // retry.
            recoveredChat = path + server;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    internal static GameHistory.Entry SampleEntry(string id, DateTimeOffset time, Notice n, string server = "ROSE")
        => new(id, "restarts", server, "", JsonSerializer.Serialize(n), "", time);

    internal static void Observe(JsonElement notices)
    {
        foreach (var item in notices.EnumerateArray())
        {
            // Skips items without an id, server or parseable time.
            if (!item.TryGetProperty("id", out var rawId) || !item.TryGetProperty("server", out var rawServer) || !item.TryGetProperty("at", out var rawTime) || !DateTimeOffset.TryParse(rawTime.GetString(), out var time)) continue;
            var server = rawServer.GetString() ?? "";
            var id = rawId.GetString() ?? "";
            // Keeps only listed servers and ids of the form ObserveChat produces.
            if (!PhoneBook.Servers.Contains(server) || !Regex.IsMatch(id, "^[A-F0-9]{64}$")) continue;
            // Rebuilds JSON from just the three notice fields, so other properties never reach
            // history.
            var raw = JsonSerializer.Serialize(new { stage = item.GetProperty("stage").GetString(), remainingSeconds = item.GetProperty("remainingSeconds"), expectedAt = item.GetProperty("expectedAt") });
            if (Parse(raw) is null) continue;
            GameHistory.Shared.ObserveRestart(new GameHistory.Entry(id, "restarts", server, "", raw, "", time));
        }
    }

    internal sealed record Notice(string Stage, int? RemainingSeconds, DateTimeOffset? ExpectedAt);

    /// <summary>
    /// First is the entry that opened the incident, either a warning or an unannounced restart.
    /// </summary>
    internal sealed record Incident(GameHistory.Entry First, GameHistory.Entry? Warning, GameHistory.Entry? Restart, Notice? Announcement)
    {
        /// <summary>
        /// Planned only when a warning was linked.
        /// </summary>
        internal bool Planned => Warning is not null;
    }
}
