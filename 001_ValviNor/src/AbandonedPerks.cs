using System.Text.Json;

namespace ValviNor;

/// <summary>The perks of the "abandoned" mini-game as the CEF bridge last reported them (status.json "abandoned").</summary>
internal sealed class AbandonedPerks
{
    internal static readonly AbandonedPerks Shared = new();

    /// <summary>The last report, copied out of the status document; null before the first.</summary>
    internal JsonElement? Current { get; private set; }

    /// <summary>Grows with each report that differs from the last, so views redraw only then.</summary>
    internal int Revision { get; private set; }

    internal void Observe(JsonElement value)
    {
        if (Current is { } known && known.GetRawText() == value.GetRawText()) return;
        Current = value.Clone();
        Revision++;
    }

    internal sealed record Perk(string Name, int Level);

    /// <summary>
    /// The perks of the last report. The bridge worker here is a stand-in that sends no game data, so
    /// the shape is a plain reading of the callers: {"perks":[{"name":"…","level":2}]}. An entry
    /// without a name is skipped, a missing level counts as 1, a report without a list holds none.
    /// </summary>
    internal IReadOnlyList<Perk> Perks => Current is { ValueKind: JsonValueKind.Object } report && report.TryGetProperty("perks", out var list) && list.ValueKind == JsonValueKind.Array
        ? [.. list.EnumerateArray()
            .Where(perk => perk.ValueKind == JsonValueKind.Object && perk.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String && name.GetString()!.Length > 0)
            .Select(perk => new Perk(perk.GetProperty("name").GetString()!,
                perk.TryGetProperty("level", out var level) && level.ValueKind == JsonValueKind.Number && level.TryGetInt32(out var value) ? value : 1))]
        : [];

    /// <summary>
    /// --abandoned-perks-check: sample bridge reports go through Observe of a fresh store; throws on the
    /// first broken rule, otherwise writes a report to <paramref name="path"/>.
    /// </summary>
    internal static void Check(string path)
    {
        // A local rule helper: this check touches no WPF type, so it also runs where WPF does not.
        static void Require(bool ok, string rule) { if (!ok) throw new InvalidOperationException(rule); }
        var store = new AbandonedPerks();
        const string sample = """{"perks":[{"name":"Быстрый бег","level":2},{"name":"Крепкие нервы"},{"level":3},{"name":""},"Меткость"]}""";
        using (var report = JsonDocument.Parse(sample)) store.Observe(report.RootElement);
        Require(store.Perks.SequenceEqual([new("Быстрый бег", 2), new("Крепкие нервы", 1)]), "Perks: named entries with their level (1 when missing), the rest skipped, kept after the status document is gone");
        using (var same = JsonDocument.Parse(sample)) store.Observe(same.RootElement);
        Require(store.Revision == 1, "Perks: an unchanged report must not count as a new one");
        using (var left = JsonDocument.Parse("""{"perks":null}""")) store.Observe(left.RootElement);
        Require(store.Revision == 2 && store.Perks.Count == 0, "Perks: a report without a perk list holds none");
        File.WriteAllText(path, "PASS: perks read from the bridge's \"abandoned\" report (name and level, unnamed entries skipped), unchanged reports not recounted, an empty report clears them");
    }
}
