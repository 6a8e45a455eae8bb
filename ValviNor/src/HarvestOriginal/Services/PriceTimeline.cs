/*
 * Groups price observations into time slots, each holding the median, lowest and highest price and
 * the number of observations inside it. ForDay splits one calendar day into 24 local hours, and
 * Build makes a rolling window chosen by a period code. Both skip observations whose ObservedAt is
 * after now.
 */
namespace ValviNor.HarvestOriginal.Services;

public static class PriceTimeline
{
    /// <summary>
    /// Matches observations by the local date and hour of HourUtc, not by slot bounds, so on a
    /// daylight-saving change a repeated local hour lands in one slot and a skipped hour stays
    /// empty.
    /// </summary>
    public static IReadOnlyList<TimelineSlot> ForDay(
        IReadOnlyList<PriceObservation> samples,
        DateTime day,
        DateTimeOffset now) => Enumerable.Range(0, 24)
        .Select(hour =>
        {
            var start = new DateTimeOffset(day.Date.AddHours(hour));
            var end = new DateTimeOffset(day.Date.AddHours(hour + 1));
            var items = samples
                .Where(o => o.HourUtc.LocalDateTime.Date == day.Date
                            && o.HourUtc.LocalDateTime.Hour == hour
                            && o.ObservedAt <= now)
                .ToList();
            return new TimelineSlot(
                start, end,
                items.Count == 0 ? null : PriceDistribution.Median(items),
                items.Count == 0 ? null : items.Min(o => o.Price),
                items.Count == 0 ? null : items.Max(o => o.Price),
                items.Count);
        })
        .ToList();

    /// <summary>
    /// Period 0 gives the last 24 hours, 1 the last 7 days, 2 the last 30 days and 3 the whole
    /// history; any other value, or 3 with no samples, gives one slot for today.
    /// </summary>
    public static IReadOnlyList<TimelineSlot> Build(
        IReadOnlyList<PriceObservation> samples,
        int period,
        DateTimeOffset now)
    {
        var hourly = period == 0;
        var localNow = now.LocalDateTime;
        DateTimeOffset end, first;
        if (hourly)
        {
            // At 14:25 UTC this is 14:00, so end is 15:00 and the current partial hour is the last
            // slot.
            var hourStart = now.UtcDateTime.Date.AddHours(now.UtcDateTime.Hour);
            end = new DateTimeOffset(hourStart, TimeSpan.Zero).AddHours(1);
        }
        else
        {
            end = new DateTimeOffset(localNow.Date.AddDays(1));
        }
        var count = period switch
        {
            0 => 24,
            1 => 7,
            2 => 30,
            _ => 1
        };
        var slotDays = 1;
        if (period == 3 && samples.Count > 0)
        {
            var firstObs = samples.Min(o => o.HourUtc);
            var firstDay = new DateTimeOffset(firstObs.LocalDateTime.Date);
            var days = Math.Max(1, (end.LocalDateTime.Date - firstDay.LocalDateTime.Date).Days);
            // Widens slots to keep at most 60: 150 days of history gives slotDays 3 and count 50.
            slotDays = Math.Max(1, (int)Math.Ceiling(days / 60.0));
            count = (int)Math.Ceiling(days / (double)slotDays);
            first = firstDay;
        }
        else
        {
            // For period 1 this is today minus 6 days, so the seven slots end with today.
            first = hourly
                ? end.AddHours(-count)
                : new DateTimeOffset(localNow.Date.AddDays(1 - count));
        }
        var slots = new List<TimelineSlot>();
        for (var i = 0; i < count; i++)
        {
            var start = hourly
                ? first.AddHours(i)
                : new DateTimeOffset(first.LocalDateTime.Date.AddDays(i * slotDays));
            var stop = hourly
                ? start.AddHours(1)
                : new DateTimeOffset(start.LocalDateTime.Date.AddDays(slotDays));
            // The range is half-open, so an observation at exactly stop goes to the next slot.
            var items = samples.Where(o => o.HourUtc >= start && o.HourUtc < stop && o.ObservedAt <= now).ToList();
            slots.Add(new TimelineSlot(
                start,
                stop,
                items.Count == 0 ? null : PriceDistribution.Median(items),
                items.Count == 0 ? null : items.Min(o => o.Price),
                items.Count == 0 ? null : items.Max(o => o.Price),
                items.Count));
        }
        return slots;
    }
}

/// <summary>One timeline slot; Price is the median, Low and High the extremes, all null when Count is 0.</summary>
public sealed record TimelineSlot(DateTimeOffset Start, DateTimeOffset End, decimal? Price, decimal? Low, decimal? High, int Count);
