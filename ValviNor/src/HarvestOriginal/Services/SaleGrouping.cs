/*
 * Groups sale records into hourly buckets per profile, crop and unit price, and totals confirmed
 * profit for today, the current month and all time. Both paths convert SoldAt into the given time
 * zone before taking hours or dates. Group attaches each profile and crop pair's highest unit
 * price, which the rating properties compare against.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValviNor.HarvestOriginal.Services;

public sealed record HourlySaleGroup(
    string ProfileId, string CropId, DateTime Hour,
    decimal UnitPrice, long Quantity, int Operations,
    decimal Revenue, decimal KnownProfit,
    int UnknownCostOperations, DateTimeOffset LastSale)
{
    /// <summary>
    /// Left at zero unless set; Group fills it through a with expression after construction.
    /// </summary>
    public decimal BestUnitPrice { get; init; }

    /// <summary>
    /// Tiers with a best price of 100: 100 is the top label, 92 is at least 90%, 80 is at least
    /// 75%, and 70 gets an empty string.
    /// </summary>
    public string PriceRating => UnitPrice == BestUnitPrice
        ? "Лучшая продажа"
        : UnitPrice >= BestUnitPrice * 0.90m
            ? "Отличная цена"
            : UnitPrice >= BestUnitPrice * 0.75m ? "Хорошая цена" : "";

    /// <summary>
    /// Only three colour tiers exist, so any price below 90% shares the third value, including
    /// prices that get no rating text.
    /// </summary>
    public string RatingColor => UnitPrice == BestUnitPrice
        ? "#F5D47B"
        : UnitPrice >= BestUnitPrice * 0.90m ? "#C8B0FF" : "#79DBE2";

    public string RatingBackground => UnitPrice == BestUnitPrice
        ? "#3A3120"
        : UnitPrice >= BestUnitPrice * 0.90m ? "#302443" : "#203542";

    public string RatingHint =>
        "Максимальная подтверждённая цена этой культуры в профиле за всё время: " +
        PriceMath.FormatCurrency(BestUnitPrice) +
        ". Отличная — от 90%, хорошая — от 75% максимума.";

    public string Name => PriceHistoryStore.Name(CropId);

    /// <summary>
    /// Group zeroes the minutes, so 14:00 shows as 14:00–15:00, and 23:00 ends at 00:00.
    /// </summary>
    public string TimeText => $"{Hour:dd.MM.yyyy HH:00}–{Hour.AddHours(1):HH:00}";

    public string Details =>
        $"{TimeText} · {Quantity:N0} шт. · {Operations} продаж";

    /// <summary>
    /// Null only when no sale in the group has a known cost; a partial unknown still yields the
    /// known-sale sum.
    /// </summary>
    public decimal? Profit =>
        UnknownCostOperations == Operations ? null : KnownProfit;

    /// <summary>
    /// The trailing asterisk marks that some sales were left out of the sum.
    /// </summary>
    public string SignedProfit => Profit is decimal v
        ? (v >= 0 ? "+" : "") + v.ToString("N0") + (UnknownCostOperations > 0 ? "*" : "")
        : "Нет данных";

    public string ProfitColor => Profit is decimal v
        ? v < 0 ? "#F87171" : "#36D6A3" : "#9299AD";

    public string ProfitBackground => Profit is decimal v
        ? v < 0 ? "#35202A" : "#14362E" : "#202636";

    public string ImagePath =>
        "pack://application:,,,/Assets/Images/Vegetables/" + CropId + ".png";

    public string ProfitHint => UnknownCostOperations == 0
        ? "Сумма чистой прибыли всех продаж группы"
        : $"Без цены скупа: {UnknownCostOperations} продаж. Их прибыль не включена.";
}

public static class SaleGrouping
{
    /// <summary>
    /// Группирует сделки по профилю, культуре, часу продажи и цене за единицу.
    /// Час продажи берётся в выбранном часовом поясе.
    /// </summary>
    public static IReadOnlyList<HourlySaleGroup> Group(
        IEnumerable<SaleRecord> records, TimeZoneInfo zone)
    {
        // Materialized once because the records are enumerated twice below.
        var sales = records.ToList();
        // The maximum spans every hour and price for the pair, not only the group's own hour.
        var maximums = sales
            .GroupBy(r => (r.ProfileId, r.CropId))
            .ToDictionary(g => g.Key, g => g.Max(r => r.UnitPrice));
        return sales
            .GroupBy(r =>
            {
                // Rebuilding a DateTime from the local components drops minutes, seconds and the
                // offset.
                var local = TimeZoneInfo.ConvertTime(r.SoldAt, zone);
                return (r.ProfileId, r.CropId,
                    Hour: new DateTime(local.Year, local.Month, local.Day, local.Hour, 0, 0),
                    r.UnitPrice);
            })
            .Select(g => new HourlySaleGroup(
                g.Key.ProfileId, g.Key.CropId, g.Key.Hour, g.Key.UnitPrice,
                g.Sum(r => r.Quantity), g.Count(), g.Sum(r => r.Revenue),
                g.Sum(r => r.Profit ?? 0),
                g.Count(r => r.Profit is null),
                g.Max(r => r.SoldAt))
                with
            { BestUnitPrice = maximums[(g.Key.ProfileId, g.Key.CropId)] })
            .OrderByDescending(g => g.LastSale)
            .ThenBy(g => g.CropId)
            .ToList();
    }
}

public sealed record ProfitTotals(decimal Today, decimal Month, decimal AllTime)
{
    public static ProfitTotals Calculate(
        IEnumerable<SaleRecord> records, string profileId,
        DateTimeOffset now, TimeZoneInfo zone)
    {
        var localNow = TimeZoneInfo.ConvertTime(now, zone);
        // Drops other profiles, sales with unknown profit, and sales dated after now.
        var sales = records.Where(r =>
                r.ProfileId == profileId && r.Profit is not null && r.SoldAt <= now)
            .ToList();
        return new(
            sales.Where(r => TimeZoneInfo.ConvertTime(r.SoldAt, zone).Date == localNow.Date)
                .Sum(r => r.Profit!.Value),
            sales.Where(r =>
                {
                    var t = TimeZoneInfo.ConvertTime(r.SoldAt, zone);
                    return t.Year == localNow.Year && t.Month == localNow.Month;
                }).Sum(r => r.Profit!.Value),
            sales.Sum(r => r.Profit!.Value));
    }
}
