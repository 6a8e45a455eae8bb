/*
 * Estimates how many runs and hours one game needs to gather the missing candy, using per-game
 * averages from run history, and also counts recorded days and formats durations.
 */
namespace ValviNor;

static class FarmEstimates
{
  internal sealed record Estimate(
    string Game,
    int Samples,
    double Candy,
    double Seconds,
    long? Runs,
    double? Hours);

  internal static Estimate Calculate(
    string game,
    IEnumerable<RunStatistics.Run> history,
    long missing)
  {
    var runs = history.Where(r => r.Game == game).ToArray();
    var baseline = new RunStatistics.Run { Game = game };
    // Three named games use the candy value of an empty run for that game. Other games average
    // their positive candy amounts, giving 0 when there are none.
    var candy = game is "Хижина в лесу" or "Потерянная кассета" or "Корабль-призрак"
      ? RunStatistics.CandyValue(baseline)
      : runs.Where(r => r.Candy is > 0).Select(r => r.Candy!.Value).DefaultIfEmpty().Average();
    var seconds = runs.Where(r => RunStatistics.Seconds(r) is > 0).Select(RunStatistics.Seconds)
      .DefaultIfEmpty()
      .Average();
    // With 1000 candy missing at 30 per run, 34 runs are needed; at 300 seconds a run that is 34 ×
    // 300 / 3600 ≈ 2.8 hours. Zero candy leaves both unknown.
    var estimate = missing > 0
      ? candy > 0 ? (long)Math.Ceiling(missing / candy) : (long?)null
      : 0L;

    return new Estimate(
      game,
      runs.Length,
      candy,
      seconds,
      estimate,
      estimate == 0 ? 0d : estimate is { } known && seconds > 0 ? known * seconds / 3600 : null);
  }

  internal static int RecordedDays(IEnumerable<RunStatistics.Run> history, DateTime today)
  {
    var firstDays = history.Select(r => r.Started.ToLocalTime().Date).ToArray();

    // Days are counted inclusively from the earliest local start date, with a minimum of 1.
    return firstDays.Length == 0 ? 1 : Math.Max(1, (today - firstDays.Min()).Days + 1);
  }

  internal static string Duration(double seconds) =>
    seconds < 3600 ? $"{seconds / 60:0.#} мин" : $"{seconds / 3600:0.#} ч";
}
