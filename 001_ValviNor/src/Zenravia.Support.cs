using ValviNor;
using State = ValviNor.PlayerProgress.State;

namespace Zenravia.Support;

// The streamer card's balance rule, the same as the HUD's: blank or ASCII digits only.
static class StreamerBalanceValidation
{
    internal static bool IsValid(string text) => Settings.ValidBalance(text);
}

/// <summary>The goal input and the balance a new goal is measured from.</summary>
static class GoalBalanceAdjustment
{
    /// <summary>Group spaces are ignored: "1 000 000" reads as 1000000.</summary>
    internal static bool TryGetValue(string text, out long value) => long.TryParse(text.Replace(" ", ""), out value);

    /// <summary>A balance read from the game itself, not estimated from runs.</summary>
    internal static bool HasConfirmedPhysicalBalance(State state) => state.Candy is not null && !state.Estimated;

    /// <summary>
    /// The best known balance (stored, else read, else 0), never above a positive goal: a balance of
    /// 1200 against a goal of 1000 counts as 1000.
    /// </summary>
    internal static long AdjustedPhysicalBalance(State state, long goal)
    {
        long balance = Math.Max(0, state.Balance ?? state.Candy ?? 0);
        return goal > 0 ? Math.Min(balance, goal) : balance;
    }
}

static class HalloweenBalance
{
    /// <summary>The bank figure when the save has one, else the stored balance.</summary>
    internal static long CurrentBalance(long? balance, long? bankBalance) => bankBalance is > 0 ? bankBalance.Value : CandiesFromOssueBank(balance);

    internal static long CandiesFromOssueBank(long? balance) => Math.Max(0, balance ?? 0);
}

/// <summary>
/// The event pass: 51 quests, one daily quest of <see cref="DailyQuestTotal"/> candies per event day.
/// The game's own quest state is not readable by this program, so Today always reports it as not
/// supported and the progress is counted from the balance alone.
/// </summary>
static class HalloweenQuestGoal
{
    internal const int Quests = 51;
    internal const int DailyQuestTotal = 1500;
    internal enum Status { Unsupported, Supported }
    internal sealed record Header(Status Status, long Candies, int Completed, string Reason, double EngineProgressPercent);
    internal sealed record BonusStatus(double BonusPercent);
    internal sealed record QuestDay(int Day, bool IsToday, int RequiredCandies, int Candies, double PreviousDays, double PreviousFraction,
        double BaseCandies, double DayMultiplier, BonusStatus Status, double CandyBestCandies);
    internal sealed record QuestProgress(List<QuestDay> Days, long RemainingCandies, int BlocksCompleted, int ActiveQuest, long Candies);

    internal static Header Today(State entry) => new(Status.Unsupported, 0, 0, "состояние квеста не передаётся игрой", 0);

    /// <summary>The balance at the start of today's quest: the recorded baseline, else 0.</summary>
    internal static long DailyQuestStart(State entry) => entry.GoalBalanceBase ?? entry.BankBaselineBalance ?? 0;

    /// <summary>Skip counters are kept in GoalLaunchProgress under "skip:" keys.</summary>
    internal static void ResetSkipCounters(State entry)
    {
        foreach (var key in entry.GoalLaunchProgress.Keys.Where(k => k.StartsWith("skip:")).ToArray()) entry.GoalLaunchProgress.Remove(key);
    }

    internal static bool IsFirstQuestComplete(State entry) => HalloweenBalance.CandiesFromOssueBank(entry.Balance) >= DailyQuestTotal;

    internal static string JointStatus(State entry, long balance) => balance >= DailyQuestTotal ? "Дневной квест выполнен" : $"До дневного квеста {DailyQuestTotal - Math.Max(0, balance):N0} конфет";

    internal static int ActiveIndex(IReadOnlyList<QuestDay> days) => Math.Max(0, days.ToList().FindIndex(d => d.IsToday));

    /// <summary>
    /// One quest day per event day; every quest needs <see cref="DailyQuestTotal"/>, a full quest is
    /// counted for every DailyQuestTotal in the balance (at most 51), and today holds the rest.
    /// </summary>
    internal static QuestProgress BuildDaily(State entry, long balance, bool dailySummary)
    {
        var today = CandyDailyPlan.EventTime(DateTimeOffset.Now).Date;
        var start = CandyDailyPlan.EventStart.Date;
        var count = (CandyDailyPlan.EventEndsAt.Date - start).Days;
        int completed = (int)Math.Min(Quests, Math.Max(0, balance) / DailyQuestTotal), todayCandies = (int)(Math.Max(0, balance) % DailyQuestTotal);
        var days = Enumerable.Range(0, count).Select(i => new QuestDay(i + 1, start.AddDays(i) == today, DailyQuestTotal,
            start.AddDays(i) == today ? todayCandies : start.AddDays(i) < today ? DailyQuestTotal : 0, i, i == 0 ? 0 : 1,
            DailyQuestTotal, 1, new(0), 0)).ToList();
        return new(days, entry.Goal - balance, completed, ActiveIndex(days), balance);
    }
}

/// <summary>One way of reaching the goal: a mini-game with a fixed reward per run.</summary>
internal sealed record BattlePassMethod(string Title, long BalanceLimitPerRun, long UnlimitedCycles, string Formatted);
internal sealed record BattlePassEstimates(BattlePassMethod SelectedMethod, bool ExceedsBalanceLimit);

static class BattlePassCalculator
{
    /// <summary>
    /// The fixed-reward mini-games (cabin 450, ship 750, cassette 1500 per run); the one needing the
    /// fewest runs is chosen. 2000 missing: cassette, 2 runs, more than one run's reward.
    /// </summary>
    internal static BattlePassEstimates Calculate(long remaining, State entry)
    {
        var methods = new[] { "Хижина в лесу", "Корабль-призрак", "Потерянная кассета" }.Select(game =>
        {
            long perRun = RunStatistics.CandyValue(new RunStatistics.Run { Game = game });
            long runs = remaining <= 0 ? 0 : (remaining + perRun - 1) / perRun;
            return new BattlePassMethod(game, perRun, runs, $"{runs:N0} заходов");
        }).ToArray();
        var best = methods.OrderBy(m => m.UnlimitedCycles).First();
        return new(best, remaining > best.BalanceLimitPerRun);
    }
}
