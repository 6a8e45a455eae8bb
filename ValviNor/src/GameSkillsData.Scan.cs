using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValviNor;

internal sealed partial class GameSkillsData
{
    /// <summary>
    /// Takes the "skills" rows of the bridge's harvest object: [{group, id, level, experience, maxExperience, at}]
    /// (at in Unix milliseconds) for the current account. A row replaces the cached one of the same skill only when
    /// newer, is queued for upload, and the farmer level (job skill 4) is passed on to HarvestData.
    /// </summary>
    internal void Observe(JsonElement harvest)
    {
        CaptureLegacyFarmer();
        if (GameAccounts.Current is not { } player || harvest.ValueKind != JsonValueKind.Object
            || !harvest.TryGetProperty("skills", out var skills) || skills.ValueKind != JsonValueKind.Array) return;
        var rows = new List<Entry>();
        foreach (var row in skills.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("group", out var group) || group.ValueKind != JsonValueKind.String
                || !row.TryGetProperty("id", out var skill) || !skill.TryGetInt32(out var skillId)
                || !row.TryGetProperty("level", out var level) || !level.TryGetDecimal(out var value) || value < 0) continue;
            var at = row.TryGetProperty("at", out var time) && time.TryGetInt64(out var ms) && ms > 0 && ms < 253402300799999
                ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : DateTimeOffset.UtcNow;
            var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                $"{player.Server}:{player.Nickname}:{group.GetString()}:{skillId}:{at.ToUnixTimeMilliseconds()}")));
            rows.Add(new Entry(id, player.Server, player.Nickname, group.GetString()!, skillId, value,
                ReadCount(row, "experience"), ReadCount(row, "maxExperience"), at, "cef"));
        }
        // Only rows newer than the cached ones are queued, so an unchanged skill list is not uploaded again.
        var fresh = rows.Where(row => latest.FirstOrDefault(x => Same(x, row)) is not { } cached || cached.At < row.At).ToArray();
        if (fresh.Length == 0) return;
        pending.AddRange(fresh.Where(row => pending.All(x => x.Id != row.Id)));
        Merge(fresh);
    }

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
