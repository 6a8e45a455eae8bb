/*
 * Builds price observations for the current farmer level from bridge history. It keeps price
 * entries that are not reduced and match the level. It reduces them to one observation per crop
 * and UTC hour.
 */
namespace ValviNor.HarvestOriginal.Services;

public sealed record PriceObservation(
    string ProfileId,
    string CropId,
    DateTimeOffset HourUtc,
    DateTimeOffset ObservedAt,
    decimal Price,
    long Remaining);

public sealed class PriceHistoryStore
{
    public string? Warning => null;

    public int? CurrentLevel => HarvestData.Shared.Current.FarmerLevel;

    public string LevelCaption => CurrentLevel is { } level
        ? $"Фермер · уровень {level}"
        : "Уровень фермера неизвестен";

    public IReadOnlyList<PriceObservation> Observations
    {
        get
        {
            var skill = CurrentLevel;
            // Because of the pattern's precedence, an unknown (null) level or one outside 1..30
            // yields an empty list.
            if (skill is not >= 1 or > 30) return Array.Empty<PriceObservation>();
            // Entries whose remaining is positive, null or absent are kept, and an absent or null
            // remaining becomes 1. An entry at 14:37 UTC falls in the 14:00 bucket. Within each
            // bucket the highest price wins, with ties going to the latest observation.
            return BridgeData.History
                .Where(x => x.Kind == "price" && !x.Data.GetProperty("reduced").GetBoolean() &&
                    HarvestData.Level(x.Data) == skill &&
                    (!x.Data.TryGetProperty("remaining", out var remaining) || remaining.ValueKind == System.Text.Json.JsonValueKind.Null || remaining.GetInt64() > 0))
                .Select(x => new PriceObservation(
                    "server:" + x.Server,
                    x.Data.GetProperty("crop").GetString()!,
                    new DateTimeOffset(x.At.UtcDateTime.Date.AddHours(x.At.UtcDateTime.Hour), TimeSpan.Zero),
                    x.At,
                    x.Data.GetProperty("price").GetDecimal(),
                    x.Data.TryGetProperty("remaining", out var remaining) && remaining.ValueKind == System.Text.Json.JsonValueKind.Number ? remaining.GetInt64() : 1L))
                .GroupBy(x => (x.CropId, x.HourUtc))
                .Select(g => g.OrderByDescending(x => x.Price).ThenByDescending(x => x.ObservedAt).First())
                .ToArray();
        }
    }

    public static string Name(string id) => HarvestData.Name(id);
}
