using System.Text.Json;

namespace ValviNor;

internal sealed partial class GameSkillsData
{
    /// <summary>
    /// Null when the value is missing, not an integer, negative or above one trillion.
    /// </summary>
    private static long? ReadCount(JsonElement row, string key)
    {
        return row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out var result) && result is >= 0 and <= 1000000000000
                ? result
                : null;
    }
}
