/*
 * Tracks five player needs for the current game account, fed from two sources: chat lines that
 * raise warnings, and a JSON collection of timestamped readings. Every access first runs Follow,
 * which resets all five slots when the server and nickname pair changes. Revision rises on every
 * change, so a consumer can compare it to detect updates.
 */
namespace ValviNor;

internal sealed class PlayerNeeds
{
    internal static readonly PlayerNeeds Shared = new();
    /// <summary>
    /// Names and Warnings share index order with the values slots; index 4 has no chat pattern in
    /// WarningType.
    /// </summary>
    internal static readonly string[] Names = ["Гигиена", "Туалет", "Сытость", "Жажда", "Здоровье"];
    internal static readonly string[] Warnings = ["Пора посетить баню", "Пора посетить туалет", "Вы хотите есть", "Вы хотите пить", "Низкое здоровье"];
    internal sealed record Value(double? Raw = null, string? Warning = null, DateTimeOffset? At = null);
    private readonly Value[] values = [new(), new(), new(), new(), new()];
    private string identity = "";
    public PlayerNeeds() { }
    internal int Revision { get; private set; }

    internal static int? WarningType(string line)
    {
        // Strips colour tags such as {FF0000} or {FF0000AA}, then a leading time stamp such as
        // "[12:34:56] ", before matching the start of the text.
        var text = System.Text.RegularExpressions.Regex.Replace(line, @"\{[a-fA-F0-9]{6,8}\}", "").Trim();
        text = System.Text.RegularExpressions.Regex.Replace(text, @"^\[?(?:[01]\d|2[0-3]):[0-5]\d:[0-5]\d\]?\s+", "");
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^Вы начинаете плохо пахнуть!")) return 0;
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^Вы хотите справить (?:малую|большую) нужду!")) return 1;
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^Вы хотите есть(?:[!.]|$)")) return 2;
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^Вы хотите пить(?:[!.]|$)")) return 3;
        return null;
    }

    /// <summary>
    /// Returns false with no current account and leaves values untouched; a new identity replaces
    /// every slot with an empty Value.
    /// </summary>
    private bool Follow()
    {
        if (GameAccounts.Current is not { } profile) return false;
        var next = profile.Server + ":" + profile.Nickname;
        if (identity != next)
        {
            identity = next;
            for (var i = 0; i < values.Length; i++) values[i] = new();
            Revision++;
        }
        return true;
    }

    internal Value[] Snapshot()
    {
        if (!Follow()) return [new(), new(), new(), new(), new()];
        // Returns a copy of the array; the Value records are immutable, so callers cannot alter
        // the stored slots.
        return values.ToArray();
    }

    internal void ObserveChat(string line)
    {
        if (WarningType(line) is not { } warning || !Follow()) return;
        // Only the warning text and time change; Raw keeps its last reading.
        values[warning] = values[warning] with { Warning = Warnings[warning], At = DateTimeOffset.UtcNow };
        Revision++;
    }

    internal void Observe(System.Text.Json.JsonElement collection)
    {
        if (!Follow() || GameAccounts.Current is not { } profile || collection.ValueKind != System.Text.Json.JsonValueKind.Array) return;
        foreach (var player in collection.EnumerateArray())
        {
            // Only the entry matching the current account is used: the server is trimmed and
            // upper-cased, then compared exactly, and the nickname is trimmed, with spaces
            // replaced by underscores, then compared ignoring case.
            if (player.ValueKind != System.Text.Json.JsonValueKind.Object || !player.TryGetProperty("server", out var server) || server.ValueKind != System.Text.Json.JsonValueKind.String || (server.GetString() ?? "").Trim().ToUpperInvariant() != profile.Server || !player.TryGetProperty("nickname", out var nick) || nick.ValueKind != System.Text.Json.JsonValueKind.String || !string.Equals((nick.GetString() ?? "").Trim().Replace(' ', '_'), profile.Nickname, StringComparison.OrdinalIgnoreCase) || !player.TryGetProperty("values", out var list) || list.ValueKind != System.Text.Json.JsonValueKind.Array) continue;
            foreach (var item in list.EnumerateArray())
            {
                // Accepts a type from 0 to 4, a finite value from 0 to 100 (0 to 1000 for type 4),
                // and an integer "at" time in Unix milliseconds.
                if (item.ValueKind != System.Text.Json.JsonValueKind.Object || !item.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != System.Text.Json.JsonValueKind.Number || !typeElement.TryGetInt32(out var kind) || kind is < 0 or > 4 || !item.TryGetProperty("value", out var raw) || raw.ValueKind != System.Text.Json.JsonValueKind.Number || !raw.TryGetDouble(out var actual) || !double.IsFinite(actual) || actual < 0 || actual > (kind == 4 ? 1000 : 100) || !item.TryGetProperty("at", out var at) || at.ValueKind != System.Text.Json.JsonValueKind.Number || !at.TryGetInt64(out var milliseconds)) continue;
                var age = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - milliseconds;
                // Allows clock skew of up to one second ahead and drops readings older than 24
                // hours.
                if (age < -1000 || age > 86400000L) continue;
                var observed = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
                // Chat warnings also set At, so a reading taken before the last warning is
                // ignored.
                if (values[kind].At is { } current && current >= observed) continue;
                var warning = values[kind].Warning;
                // The warning clears at 95 or above, or when the value rises: previous 40 and new
                // 60 clears it, while previous 60 and new 40 keeps it.
                if (actual >= 95 || values[kind].Raw is { } previous && actual > previous) warning = null;
                values[kind] = new(actual, warning, observed);
                Revision++;
            }
        }
    }
}
