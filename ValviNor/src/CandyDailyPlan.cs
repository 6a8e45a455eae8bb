namespace ValviNor;

/// <summary>
/// The candy goal calendar: the event runs from 6 November to 6 December inclusive, in server
/// time (MSK, UTC+3).
/// </summary>
static class CandyDailyPlan
{
    internal static readonly TimeSpan Msk = TimeSpan.FromHours(3);
    internal static readonly DateTimeOffset EventStart = new(2026, 11, 6, 0, 0, 0, Msk);
    internal static readonly DateTimeOffset EventEndsAt = new(2026, 12, 7, 0, 0, 0, Msk);
    internal sealed record Day(DateTime Date, double Candy);
    internal sealed record PastDay(DateTime Date, long Plan, long? Actual, string Status);

    internal static DateTimeOffset EventTime(DateTimeOffset time) => time.ToOffset(Msk);

    /// <summary>
    /// The candy still missing, spread over the days left in proportion to their remaining hours: 1000
    /// missing with 2.5 days left gives 400 on each full day and 200 on a half day.
    /// </summary>
    internal static Day[] Build(DateTimeOffset now, long balance, long target)
    {
        long missing = Math.Max(0, target - balance);
        var left = EventEndsAt - now;
        if (missing == 0 || left <= TimeSpan.Zero) return [];
        var days = new List<Day>();
        for (var day = now.Date; day < EventEndsAt.Date; day = day.AddDays(1))
            days.Add(new(day, Math.Ceiling(missing * (day == now.Date ? (day.AddDays(1) - now.DateTime).TotalHours : 24) / left.TotalHours)));
        return [.. days];
    }

    /// <summary>
    /// Each day from the event start to yesterday: the even share of the goal over the whole event,
    /// and the candy the runs finished that day brought (null when there are none).
    /// </summary>
    internal static PastDay[] Past(DateTimeOffset now, long target, IEnumerable<RunStatistics.Run> history)
    {
        long plan = (long)Math.Ceiling(target / (EventEndsAt - EventStart).TotalDays);
        var earned = history.Where(r => r.Finished is not null).GroupBy(r => EventTime(r.Finished!.Value).Date)
            .ToDictionary(g => g.Key, g => (long)g.Sum(RunStatistics.CandyValue));
        var days = new List<PastDay>();
        for (var day = EventStart.Date; day < now.Date && day < EventEndsAt.Date; day = day.AddDays(1))
        {
            long? actual = earned.TryGetValue(day, out var sum) ? sum : null;
            days.Add(new(day, plan, actual, actual is null ? "Нет записей" : actual >= plan ? "Выполнено" : "Не выполнено"));
        }
        return [.. days];
    }
}
