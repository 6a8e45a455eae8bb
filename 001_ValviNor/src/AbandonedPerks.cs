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
}
