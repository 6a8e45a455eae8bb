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
/// The quest view of the candy goal page (the refreshGoal that BuildCandyGoalPage writes first). The game's
/// quest state is not readable by this program and the page draws its figures with RenderGoalTab, so these
/// only keep that view's lines with placeholder values: the quest is never supported and has no calendar.
/// </summary>
static class HalloweenQuestGoal
{
    internal const int Quests = 51;
    /// <summary>Placeholder: the daily quest's candies are not known here.</summary>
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

    /// <summary>No skip counters are kept apart: saving the goal clears GoalLaunchProgress whole right after.</summary>
    internal static void ResetSkipCounters(State entry) { }

    internal static bool IsFirstQuestComplete(State entry) => false;

    internal static string JointStatus(State entry, long balance) => "Укажите цель, чтобы рассчитать прохождения";

    internal static int ActiveIndex(IReadOnlyList<QuestDay> days) => 0;

    /// <summary>No quest days: only the goal and the balance.</summary>
    internal static QuestProgress BuildDaily(State entry, long balance, bool dailySummary) => new([], entry.Goal - balance, 0, 0, balance);
}

/// <summary>One way of reaching the goal: a mini-game with a fixed reward per run.</summary>
internal sealed record BattlePassMethod(string Title, long BalanceLimitPerRun, long UnlimitedCycles, string Formatted);
internal sealed record BattlePassEstimates(BattlePassMethod SelectedMethod, bool ExceedsBalanceLimit);

static class BattlePassCalculator
{
    /// <summary>
    /// For the quest view only: of the fixed-reward mini-games (cabin 450, ship 750, cassette 1500 per
    /// run) the one needing the fewest runs. 2000 missing: cassette, 2 runs, more than one run's reward.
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
