using System.Globalization;

namespace ValviNor.HarvestOriginal.Services;

/// <summary>A row of the frequency chart: prices Lower..Upper seen in Count hours, AtOrAboveThreshold of them at or above the threshold.</summary>
public sealed record PriceBand(decimal Lower, decimal Upper, int Count, int AtOrAboveThreshold, double Share);

public static class PriceDistribution
{
    /// <summary>At most this many bands; fewer distinct prices give one band per price.</summary>
    private const int MaximumBands = 8;

    /// <summary>The middle price, the mean of the two middle ones for an even count, and 0 for no samples.</summary>
    public static decimal Median(IEnumerable<PriceObservation> samples)
    {
        var prices = samples.Select(x => x.Price).Order().ToArray();
        if (prices.Length == 0) return 0;
        var middle = prices.Length / 2;
        return prices.Length % 2 == 1 ? prices[middle] : (prices[middle - 1] + prices[middle]) / 2;
    }

    /// <summary>
    /// Splits the range of prices into equal bands, highest first. A band is [Lower, next Lower), the last one
    /// includes the maximum; Share is the band's part of all samples.
    /// </summary>
    public static IReadOnlyList<PriceBand> Bands(IReadOnlyList<PriceObservation> samples, decimal threshold)
    {
        if (samples.Count == 0) return [];
        var distinct = samples.Select(x => x.Price).Distinct().Order().ToArray();
        PriceBand Band(decimal lower, decimal upper, Func<decimal, bool> inside)
        {
            var items = samples.Where(x => inside(x.Price)).ToArray();
            return new(lower, upper, items.Length, items.Count(x => x.Price >= threshold), (double)items.Length / samples.Count);
        }
        if (distinct.Length <= MaximumBands)
            return distinct.OrderDescending().Select(price => Band(price, price, x => x == price)).ToArray();
        decimal low = distinct[0], high = distinct[^1], step = (high - low) / MaximumBands;
        return Enumerable.Range(0, MaximumBands).Select(n => MaximumBands - 1 - n).Select(i =>
        {
            var lower = low + step * i;
            var upper = i == MaximumBands - 1 ? high : low + step * (i + 1);
            return Band(decimal.Round(lower), decimal.Round(upper), x => x >= lower && (i == MaximumBands - 1 ? x <= high : x < upper));
        }).ToArray();
    }
}

public static class PriceMath
{
    /// <summary>The highest price accepted anywhere in the module.</summary>
    public const decimal Maximum = 999_999_999m;

    private static readonly NumberFormatInfo Format = Group();

    private static NumberFormatInfo Group()
    {
        var format = (NumberFormatInfo)CultureInfo.GetCultureInfo("ru-RU").NumberFormat.Clone();
        // A plain space, as CropWorkspace.Price_TextChanged groups typed digits.
        format.NumberGroupSeparator = " ";
        return format;
    }

    /// <summary>1234567.5 gives "1 234 567,5": plain-space groups, a comma and at most two decimals.</summary>
    public static string FormatCurrency(decimal value) => value.ToString("#,0.##", Format);

    /// <summary>Reads a price with or without group spaces (plain, no-break, narrow no-break) and a comma or dot for decimals.</summary>
    public static decimal Parse(string? text)
    {
        var raw = new string((text ?? "").Where(c => c is not (' ' or '\u00A0' or '\u202F')).ToArray()).Replace('.', ',');
        if (raw.Length == 0) throw new ArgumentException("Введите цену.");
        if (!decimal.TryParse(raw, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Format, out var value))
            throw new ArgumentException($"«{text!.Trim()}» — не число.");
        return value;
    }

    /// <summary>Checks a price: 0..Maximum with at most two decimals (kopecks).</summary>
    public static decimal Currency(decimal value)
    {
        if (value < 0 || value > Maximum) throw new ArgumentException($"Цена должна быть от 0 до {FormatCurrency(Maximum)}.");
        if (decimal.Round(value, 2) != value) throw new ArgumentException("Цена указывается не точнее копеек.");
        return value;
    }

    /// <summary>The gain of selling at threshold over buying at buy, in percent; null without a buy price.</summary>
    public static decimal? Difference(decimal buy, decimal threshold) => buy <= 0 ? null : decimal.Round((threshold - buy) / buy * 100, 2);
}
