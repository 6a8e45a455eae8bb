/*
 * Builds and wires a statistics page from the recorded run history: summary cards, a per-day line
 * chart and a table of runs. The local functions share the chosen game filter, a cache key and the
 * current card column count. Refresh rebuilds the cards, fills the daily array and redraws the
 * chart. DrawChart also runs on every canvas resize, and ApplyStatisticsLayout re-runs whenever
 * the card grid's width changes. Refresh is stored in refreshStatistics at the end. The filter
 * buttons call it through that field after clearing the cache key, so a click always forces a full
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ValviNor.UI;

namespace ValviNor;

public sealed partial class MainWindow : System.Windows.Forms.Form
{
    void SetStatObject(Canvas chart, Grid cards, TextBlock identity, TextBlock active, Dictionary<string, Button> buttons, DataGrid table, Func<int> metric)
    {
        // "Все" is the filter value that every game check accepts. lastKey starts empty, and the
        // key Refresh builds always holds the filter text, so the first Refresh never matches it
        // and always rebuilds.
        string selected = "Все"; string lastKey = "";
        // -1 matches no real column count (1 or 2), so the first ApplyStatisticsLayout call always
        // lays the cards out.
        int layoutColumns = -1;
        // The page's selector: 0 candy, 1 experience, 2 runs, 3 time in seconds.
        double Value(IEnumerable<RunStatistics.Run> runs) => metric() switch { 1 => runs.Sum(r => r.Experience ?? 0), 2 => runs.Count(), 3 => runs.Sum(RunStatistics.Seconds), _ => CandyValue(runs) };
        (DateTime, RunStatistics.Run[])[] daily = Array.Empty<(DateTime, RunStatistics.Run[])>();
        void DrawChart()
        {
            // daily is filled by Refresh, so a resize before the first Refresh draws nothing.
            chart.Children.Clear(); if (daily.Length == 0) return;
            // Width is at least 200. Example: an ActualWidth of 600 gives plotWidth = 600 - 78 -
            // 18 = 504.
            double width = Math.Max(200, chart.ActualWidth), left = 78, top = 12, height = 185, plotWidth = width - left - 18;
            // Spreads the days evenly across the plot. With 504 px and 8 days, Left(3) = 78 +
            // 504*3/7 = 294. A single day sits in the middle, at 78 + 252.
            double Left(int n) => left + (daily.Length == 1 ? plotWidth / 2 : plotWidth * n / (daily.Length - 1));
            // max is the largest value of any shown game on any single day, never below 1, so the
            // divisions further down never divide by zero.
            double max = Math.Max(1, daily.Max(d => StatisticGames.Where(g => selected == "Все" || selected == g).Max(g => Value(d.Item2.Where(r => r.Game == g)))));
            for (int n = 0; n <= 4; n++)
            {
                // Five gridlines at quarter steps: n = 0 gives the baseline y = 197, and n = 4
                // gives the top y = 12. Each label shows max*n/4, formatted as a duration when the
                // metric is time.
                double y = top + height - n * height / 4;
                chart.Children.Add(new System.Windows.Shapes.Line { X1 = left, X2 = width - 10, Y1 = y, Y2 = y, Stroke = Brush("#29313D"), StrokeThickness = 1 });
                var label = new TextBlock { Text = metric() == 3 ? FarmEstimates.Duration(max * n / 4) : FormatMetric(max * n / 4), FontSize = 10, Foreground = Brush("#9299AD") };
                Canvas.SetTop(label, y - 7); chart.Children.Add(label);
            }
            for (int g = 0; g < StatisticGames.Length; g++) if (selected is "Все" || selected == StatisticGames[g])
            {
                var line = new Polyline { Stroke = Brush(StatisticColors[g]), StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round };
                for (int d = 0; d < daily.Length; d++)
                {
                    double value = Value(daily[d].Item2.Where(r => r.Game == StatisticGames[g]));
                    // A value equal to max plots at y = 12, and zero plots at the baseline y =
                    // 197.
                    double x = Left(d), y = top + height - height * value / max; line.Points.Add(new Point(x, y));
                    var dot = new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Fill = Brush(StatisticColors[g]) };
                    Canvas.SetLeft(dot, x - 3); Canvas.SetTop(dot, y - 3); chart.Children.Add(dot);
                }
                chart.Children.Add(line);
            }
            for (int d = 0; d < daily.Length; d++)
            {
                var point = daily[d]; double x = Left(d);
                // Labels roughly every ninth of the range, plus the last day. For 30 days the step
                // is 3, giving days 0, 3, …, 27 and 29. Under 18 days the step is 1, so every day
                // gets a label.
                if (d % Math.Max(1, daily.Length / 9) == 0 || d == daily.Length - 1)
                { var label = new TextBlock { Text = point.Item1.ToString("dd.MM"), FontSize = 10, Foreground = Brush("#9299AD") }; Canvas.SetLeft(label, x - 13); Canvas.SetTop(label, top + height + 12); chart.Children.Add(label); }
                // An invisible strip about one day wide, at least 8 px, carries the tooltip. Its
                // per-game counts follow the filter, but the candy, experience and time totals
                // cover all games of that day.
                var hit = new Border { Width = Math.Max(8, plotWidth / Math.Max(1, daily.Length)), Height = height + 10, Background = Brushes.Transparent, ToolTip = point.Item1.ToString("dd.MM.yyyy") + "\n" + string.Join("\n", StatisticGames.Where(g => selected == "Все" || selected == g).Select(g => $"{g}: {point.Item2.Count(r => r.Game == g):N0}")) + $"\nКонфеты: {point.Item2.Sum(RunStatistics.CandyValue):N0}\nОпыт: {point.Item2.Sum(r => r.Experience):N0}\nВремя: {FarmEstimates.Duration(point.Item2.Sum(RunStatistics.Seconds))}" };
                Canvas.SetLeft(hit, x - hit.Width / 2); Canvas.SetTop(hit, top); chart.Children.Add(hit);
            }
        }
        // The plot width comes from ActualWidth, so the chart must be redrawn on every resize.
        chart.SizeChanged += (_, _) => DrawChart();
        void ApplyStatisticsLayout()
        {
            // Two columns only when the grid is at least 1120 wide and all games are shown.
            // Re-placing is skipped when the count is unchanged.
            int columns = cards.ActualWidth >= 1120 && selected == "Все" ? 2 : 1;
            if (columns == layoutColumns) return; layoutColumns = columns;
            cards.RowDefinitions.Clear();
            int index = 0;
            foreach (var card in cards.Children.OfType<Border>())
            {
                // Refresh tags the general card with true; game cards carry false.
                bool general = Equals(card.Tag, true);
                // The general card always takes row 0. Game cards fill the rows below: with two
                // columns, index 3 goes to row 2, column 1, with a left margin of 7.
                int row = general ? 0 : 1 + index / columns;
                while (cards.RowDefinitions.Count <= row) cards.RowDefinitions.Add(new RowDefinition());
                Grid.SetRow(card, row); Grid.SetColumn(card, general ? 0 : index % columns);
                // The general card, or any card in single-column mode, spans both grid columns.
                Grid.SetColumnSpan(card, general || columns == 1 ? 2 : 1);
                card.Margin = new Thickness(!general && columns == 2 && index % 2 == 1 ? 7 : 0, 0, !general && columns == 2 && index % 2 == 0 ? 7 : 0, 14);
                if (!general) index++;
            }
        }
        // Height-only changes cannot change the column count, so they are ignored.
        cards.SizeChanged += (_, e) => { if (e.WidthChanged) ApplyStatisticsLayout(); };
        void Refresh()
        {
            var history = StatisticsHistory(); var now = DateTimeOffset.Now; var progress = PlayerProgress.Shared;
            // The "≈ " prefix marks a candy balance that PlayerProgress reports as estimated.
            string progressText = $"Конфеты: {(progress.IsEstimated ? "≈ " : "")}{progress.Balance:N0} · Уровень: {progress.Value.Level ?? 0} · Опыт: {progress.Value.Experience ?? 0:N0} / {progress.Value.ExperienceRequired ?? 0:N0}";
            if (identity.Text != progressText) identity.Text = progressText;
            // In demo mode, no active run is shown.
            var activeRun = demoMode ? null : RunStatistics.Shared.Active;
            active.Text = activeRun is null || activeRun.Finished is not null ? "Нет активного прохождения" : $"Сейчас: {activeRun.Game} · прошло {(DateTimeOffset.UtcNow - activeRun.Started).TotalMinutes:0.#} мин";
            // The key combines filter, metric, today's date and every run id. A new run, a new day
            // or another selection changes it. Otherwise the rebuild is skipped, and only the two
            // status lines above are refreshed.
            var key = selected + metric() + now.Date.ToString("O") + string.Join(';', history.Select(r => r.Id));
            if (key == lastKey) return; lastKey = key;
            foreach (var pair in buttons) pair.Value.Background = Brush(pair.Key == selected ? "#15964A" : "#1B2030");
            // Resetting layoutColumns forces ApplyStatisticsLayout to place the new cards.
            layoutColumns = -1;            cards.Children.Clear();
            cards.RowDefinitions.Clear();
            cards.RowDefinitions.Add(new RowDefinition());
            int gameCardIndex = 0;
            int recordedDays = FarmEstimates.RecordedDays(history, now.Date);
            foreach (string game in new[] { "Общая статистика" }.Concat(StatisticGames.Where(g => selected == "Все" || g == selected)))
            {
                bool general = game == "Общая статистика";
                // One grid row is added for each pair of game cards, matching the two-column
                // placement below.
                if (!general && gameCardIndex % 2 == 0) cards.RowDefinitions.Add(new RowDefinition());
                var runs = general ? history : history.Where(r => r.Game == game).ToArray();
                var panel = Stack();
                panel.Children.Add(new TextBlock { Text = game, Foreground = Brush(general ? "#F1F3F9" : StatisticColors[Array.IndexOf(StatisticGames, game)]), FontSize = general ? 16 : 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 14) });
                string[] headers = general ? new[] { "Период", "Всего" }.Concat(StatisticGames).Concat(new[] { "Опыт", "Конфеты", "Ср. время", "Всего времени" }).ToArray() : new[] { "Период", "Пройдено", "Опыт", "Конфеты", "Ср. время", "Всего времени" };
                // Column indexes follow the headers. With L games, the general card has Period,
                // Total, L game columns, then experience at 2 + L, followed by candy, average time
                // and total time. A game card puts experience at 2.
                int rewardColumn = general ? 2 + StatisticGames.Length : 2, candyColumn = rewardColumn + 1;
                // The wide general table scrolls horizontally instead of squeezing its many
                // columns.
                var grid = new Grid { MinWidth = general ? 1180 : 0 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
                for (int n = 1; n < headers.Length; n++) grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.RowDefinitions.Add(new RowDefinition());
                void Band(int row)
                {
                    var band = new Border { Background = row == 0 ? GlassTable.Header : GlassTable.Row(row), BorderBrush = GlassTable.Line, BorderThickness = new Thickness(0, 0, 0, 1), CornerRadius = row == 0 ? new CornerRadius(7, 7, 0, 0) : new CornerRadius(0) };
                    Grid.SetRow(band, row); Grid.SetColumnSpan(band, headers.Length); grid.Children.Add(band);
                }
                Band(0);
                for (int n = 0; n < headers.Length; n++) Cell(grid, 0, n, headers[n], true);
                for (int row = 1; row <= 3; row++)
                {
                    grid.RowDefinitions.Add(new RowDefinition()); Band(row);
                    // Today compares UTC dates, the week row is the last seven days counted back
                    // from now, and the event row matches TrackedGame.ActiveEventId.
                    var rows = runs.Where(r => (row == 1 && r.Started.UtcDateTime.Date == now.UtcDateTime.Date) || (row == 2 && r.Started >= now.AddDays(-7)) ||
                        (row == 3 && r.EventId == TrackedGame.ActiveEventId)).ToArray();
                    Cell(grid, row, 0, new[] { "Сегодня", "За неделю", "За ивент" }[row - 1], false);
                    Cell(grid, row, 1, rows.Length.ToString(), false);
                    // Per-game counts appear only in the general table.
                    if (general) for (int n = 0; n < StatisticGames.Length; n++) Cell(grid, row, 2 + n, rows.Count(x => x.Game == StatisticGames[n]).ToString("N0"), false);
                    Cell(grid, row, rewardColumn, (rows.Sum(x => x.Experience) ?? 0).ToString("N0"), false);
                    Cell(grid, row, candyColumn, rows.Sum(RunStatistics.CandyValue).ToString("N0"), false);
                    // An empty period shows 0 rather than averaging nothing.
                    Cell(grid, row, rewardColumn + 2, FarmEstimates.Duration(rows.Length == 0 ? 0 : rows.Average(RunStatistics.Seconds)), false);
                    double seconds = rows.Sum(RunStatistics.Seconds);
                    // Under an hour shows minutes (1500 s gives "25 мин"); otherwise hours and
                    // minutes (5430 s gives "1 ч 30 мин").
                    Cell(grid, row, rewardColumn + 3, seconds < 3600 ? $"{seconds / 60:0.#} мин" : $"{(int)(seconds / 3600)} ч {(int)(seconds / 60) % 60:00} мин", false);
                }
                if (general) panel.Children.Add(new System.Windows.Controls.ScrollViewer { Content = grid, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
                else panel.Children.Add(grid);
                // Each total is divided by the number of recorded days that
                // FarmEstimates.RecordedDays returns.
                panel.Children.Add(new TextBlock { Text = $"В среднем за день ({recordedDays} д.): {(double)runs.Sum(r => r.Experience) / recordedDays:N0} опыта · {(double)runs.Sum(RunStatistics.CandyValue) / recordedDays:N0} конфет · {FarmEstimates.Duration(runs.Sum(RunStatistics.Seconds) / recordedDays)}", Foreground = Brush("#74D99A"), TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 14, 0, 0) });
                var details = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 12, 0, 0) };
                var more = new Button { Content = "Подробнее по дням ▾", Tag = "demo-navigation", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 8, 0, 0) };
                // Opening fills the per-day table (StatisticsCard.RunDetail); closing hides it.
                more.Click += new StatisticsCard { gameScope = new GameScope { stats = new StatsScope { history = history, now = now, scope = new StatisticsContext { window = this } } }, details = details, more = more, general = general, runs = runs }.RunDetail;
                // Only the general card shows the per-day button and its details panel.
                if (general) { panel.Children.Add(more); panel.Children.Add(details); }
                // These margins mirror ApplyStatisticsLayout for the two-column case, which then
                // overrides them.
                var border = new Border { Tag = general, Style = (System.Windows.Style)harvestMenu.FindResource("Panel"), Background = (System.Windows.Media.Brush)harvestMenu.FindResource("CardBrush"), BorderBrush = GlassTable.Line, BorderThickness = new Thickness(1), Margin = general ? new Thickness(0, 0, 0, 14) : new Thickness(gameCardIndex % 2 == 0 ? 0 : 7, 0, gameCardIndex % 2 == 0 ? 7 : 0, 14), Child = panel };
                Grid.SetRow(border, general ? 0 : 1 + gameCardIndex / 2); Grid.SetColumn(border, general ? 0 : gameCardIndex % 2);
                if (general || selected != "Все") Grid.SetColumnSpan(border, 2);
                cards.Children.Add(border);
                if (!general) gameCardIndex++;
            }
            // Places the new cards for the current width.
            ApplyStatisticsLayout();
            var filtered = history.Where(r => selected == "Все" || r.Game == selected).ToArray();
            var first = history.Length == 0 ? now.Date : history.Min(r => r.Started.UtcDateTime.Date);
            // One entry per date, from the earliest recorded start date through today, with at
            // least one entry. It uses the full history, because DrawChart applies the filter
            // itself. A first run three days ago gives four entries.
            daily = Enumerable.Range(0, Math.Max(1, (now.Date - first).Days + 1)).Select(n => first.AddDays(n)).Select(date => (date, history.Where(r => r.Started.UtcDateTime.Date == date).ToArray())).ToArray();
            DrawChart();
            // Only the table follows the filter here. Its rows are anonymous objects with
            // preformatted text.
            table.ItemsSource = filtered.Select(r => new { Finished = r.Started.ToLocalTime().ToString("g"), Game = r.Game, Duration = FarmEstimates.Duration(r.Seconds), Experience = (r.Experience ?? 0).ToString("N0"), Candy = RunStatistics.CandyValue(r).ToString("N0") }).ToArray();
        }
        foreach (var pair in buttons)
        {
            // Copies the key so that each handler keeps its own game.
            string game = pair.Key;
            pair.Value.Click += (_, _) => { selected = game; lastKey = ""; refreshStatistics?.Invoke(); };
        }
        // Publishing Refresh through the field lets the buttons and other callers trigger it.
        refreshStatistics = Refresh;
    }
}
