using ValviNor;
using Zenravia.Support;

// The plain rules behind MainWindow's statistics page, candy goal page and streamer card (no WPF/WinForms at run time).
[Collection("Client stores")]
public sealed class MainWindowLogicTests
{
    static readonly TimeSpan Msk = TimeSpan.FromHours(3);

    // The run store (reached through RunStatistics' statics) keeps its file under the data root.
    public MainWindowLogicTests() => Settings.SharedFolder = Directory.CreateTempSubdirectory("main-window-tests-").FullName;

    static RunStatistics.Run Run(string game, DateTimeOffset finished, int minutes, int? candy = null) =>
        new() { Game = game, Started = finished.AddMinutes(-minutes), Finished = finished, Candy = candy, Experience = 100 };

    [Fact]
    public void GoalPageFiguresComeFromTheRunHistory()
    {
        var now = new DateTimeOffset(2026, 11, 20, 12, 0, 0, Msk);
        RunStatistics.Run[] history = [Run("Потерянная кассета", now.AddHours(-2), 6), Run("Потерянная кассета", now.AddHours(-1), 4), Run("Людоеды", now.AddHours(-3), 10, 300)];
        // Cassette: fixed 1500 per run, 5 minutes on average; 4000 missing needs 3 runs, 15 minutes.
        var cassette = FarmEstimates.Calculate("Потерянная кассета", history, 4000);
        Assert.Equal((2, 1500d, 300d, 3L, 0.25), (cassette.Samples, cassette.Candy, cassette.Seconds, cassette.Runs, cassette.Hours));
        // A game without any run has no time estimate; nothing missing means no runs at all.
        Assert.Null(FarmEstimates.Calculate("Корабль-призрак", history, 4000).Hours);
        Assert.Equal(0L, FarmEstimates.Calculate("Людоеды", history, 0).Runs);
        Assert.Equal(3, FarmEstimates.RecordedDays([Run("Людоеды", DateTimeOffset.Now.AddDays(-2), 1)], DateTime.Today));
    }

    [Fact]
    public void DailyPlanSpreadsTheMissingCandyOverTheHoursLeft()
    {
        // 12:00 MSK on 5 December: half of today and all of 6 December are left (1.5 days).
        var now = new DateTimeOffset(2026, 12, 5, 12, 0, 0, Msk);
        var plan = CandyDailyPlan.Build(now, 1000, 4000);
        Assert.Equal([new DateTime(2026, 12, 5), new DateTime(2026, 12, 6)], plan.Select(d => d.Date));
        Assert.Equal([1000d, 2000d], plan.Select(d => d.Candy));
        Assert.Empty(CandyDailyPlan.Build(now, 4000, 4000));
        Assert.Empty(CandyDailyPlan.Build(CandyDailyPlan.EventEndsAt, 0, 4000));
        Assert.Equal(now.UtcDateTime, CandyDailyPlan.EventTime(now.ToUniversalTime()).UtcDateTime);
        Assert.Equal(Msk, CandyDailyPlan.EventTime(now.ToUniversalTime()).Offset);
    }

    [Fact]
    public void PastDaysCompareTheEvenShareWithWhatTheRunsBrought()
    {
        var now = new DateTimeOffset(2026, 11, 9, 10, 0, 0, Msk);
        // 23:30 UTC on 6 November is already 7 November in Moscow.
        RunStatistics.Run[] history = [Run("Потерянная кассета", new DateTimeOffset(2026, 11, 6, 23, 30, 0, TimeSpan.Zero), 5), Run("Хижина в лесу", new DateTimeOffset(2026, 11, 8, 9, 0, 0, Msk), 5)];
        var past = CandyDailyPlan.Past(now, 31_000, history);
        // 6, 7 and 8 November; 31 000 over the 31 event days is 1000 a day.
        Assert.Equal([(new DateTime(2026, 11, 6), 1000L, (long?)null, "Нет записей"), (new DateTime(2026, 11, 7), 1000L, 1500L, "Выполнено"), (new DateTime(2026, 11, 8), 1000L, 450L, "Не выполнено")],
            past.Select(d => (d.Date, d.Plan, d.Actual, d.Status)));
    }

    [Fact]
    public void GoalInputAndTheBalanceItIsMeasuredFrom()
    {
        Assert.True(GoalBalanceAdjustment.TryGetValue("1 000 000", out var goal));
        Assert.Equal(1_000_000, goal);
        Assert.False(GoalBalanceAdjustment.TryGetValue("много", out _));
        var estimated = new PlayerProgress.State { Candy = 1200, Estimated = true };
        Assert.False(GoalBalanceAdjustment.HasConfirmedPhysicalBalance(estimated));
        Assert.True(GoalBalanceAdjustment.HasConfirmedPhysicalBalance(new PlayerProgress.State { Candy = 1200, Estimated = false }));
        // The stored balance wins over the read one and never counts above a positive goal.
        Assert.Equal(1000, GoalBalanceAdjustment.AdjustedPhysicalBalance(estimated, 1000));
        Assert.Equal(1200, GoalBalanceAdjustment.AdjustedPhysicalBalance(estimated, 0));
        Assert.Equal(700, GoalBalanceAdjustment.AdjustedPhysicalBalance(new PlayerProgress.State { Candy = 1200, Balance = 700 }, 1000));
        Assert.Equal(0, GoalBalanceAdjustment.AdjustedPhysicalBalance(new PlayerProgress.State(), 1000));
    }

    [Fact]
    public void StreamerBalanceAcceptsBlankOrDigitsOnly()
    {
        Assert.All(["", "  ", "0", "999999999999"], text => Assert.True(StreamerBalanceValidation.IsValid(text)));
        Assert.All(["-5", "1 000", "12a", "１２"], text => Assert.False(StreamerBalanceValidation.IsValid(text)));
    }
}
