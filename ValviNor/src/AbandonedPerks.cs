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

    /// <summary>
    /// --abandoned-perks-check: bridge reports go through Observe of a fresh store; throws on the first
    /// broken rule, otherwise writes a report to <paramref name="path"/>. What the perks inside a report
    /// look like is not known here (the bridge worker is a stand-in and nothing reads them yet), so the
    /// check covers what the store does with a report.
    /// </summary>
    internal static void Check(string path)
    {
        // A local rule helper: this check touches no WPF type, so it also runs where WPF does not.
        static void Require(bool ok, string rule) { if (!ok) throw new InvalidOperationException(rule); }
        var store = new AbandonedPerks();
        const string sample = """{"perks":[{"name":"Быстрый бег","level":2}]}""";
        using (var report = JsonDocument.Parse(sample)) store.Observe(report.RootElement);
        Require(store.Current?.GetRawText() == sample && store.Revision == 1, "Perks: the report must be kept after the status document is gone");
        using (var same = JsonDocument.Parse(sample)) store.Observe(same.RootElement);
        Require(store.Revision == 1, "Perks: an unchanged report must not count as a new one");
        using (var other = JsonDocument.Parse("""{"perks":[]}""")) store.Observe(other.RootElement);
        Require(store.Revision == 2 && store.Current?.GetRawText() == """{"perks":[]}""", "Perks: a changed report must replace the last one");
        File.WriteAllText(path, "PASS: the bridge's \"abandoned\" report is kept beyond its status document, unchanged reports are not recounted, a changed one replaces it");
    }
}
