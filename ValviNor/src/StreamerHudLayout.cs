using System.Text.Json;

namespace ValviNor;

/// <summary>The streamer HUD layout the bridge worker reports in status.json ("streamerLayout"), kept as it came.</summary>
internal readonly record struct StreamerHudLayout(string Json)
{
    internal static StreamerHudLayout Parse(JsonElement layout) => new(layout.GetRawText());
}
