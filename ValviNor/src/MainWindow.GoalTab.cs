/*
 * Builds the candy-goal tab from the current balance, the goal, and the run history. It draws a
 * per-game estimate table, a recommendation for the fastest game, and a daily plan that switches
 * between upcoming days and past days. A render key lets repeated calls skip rebuilding when
 * nothing it depends on has changed. The nested Row and Cell helpers write into the estimates grid
 * built during the same call.
 */
using ValviNor.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WButton = System.Windows.Controls.Button;

namespace ValviNor;

public sealed partial class MainWindow : System.Windows.Forms.Form
{
    sealed partial class CandyGoalTab
    {
    internal void RenderGoalTab()
            {
                var history = window.StatisticsHistory();
                var target = progress.Value.Goal;
                var balance = progress.Balance;
                // Clamped at zero, so a balance above the goal reads as nothing missing. For
                // example, balance 1200 with target 1000 gives 0, not -200.
                var missing = Math.Max(0, target - balance);
                var now = CandyDailyPlan.EventTime(DateTimeOffset.Now);
                // The key combines the inputs the tab shows: goal, balance, the current time to
                // the minute, the ids of all history runs, the observation time and the sync
                // status. A change in any of these forces a rebuild, and the minute part refreshes
                // the countdown at most once per minute.
                var key = $"{target}:{balance}:{now:yyyyMMddHHmm}:{string.Join(';', history.Select(r => r.Id))}:{progress.Value.ObservedAt}:{window.statisticsSync?.Status}";
                if (key == this.key)
                    return;
                this.key = key;
                // Leaves the input alone while it has keyboard focus, so a periodic render does
                // not overwrite what the user is typing.
                if (!input.IsKeyboardFocusWithin && target > 0)
                    input.Text = target.ToString();

                balanceValue.Text = $"{(progress.IsEstimated ? "≈ " : "")}{balance:N0}";
                targetValue.Text = target > 0 ? $"{target:N0}" : "Не задана";
                remainingValue.Text = target > 0 ? $"{missing:N0}" : "0";
                profile.Text = progress.Value.Level is { } level ? $"Уровень {level}   ·   Опыт {progress.Value.Experience ?? 0:N0} / {progress.Value.ExperienceRequired ?? 0:N0}" : "";
                profile.Visibility = profile.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                // Stays in 0–100 and is 0 without a goal. Balance 750 of 1000 gives 75; balance
                // 1200 of 1000 clamps to 100.
                percent = target > 0 ? Math.Clamp(100.0 * balance / target, 0, 100) : 0;
                percentText.Text = $"{percent:0.#}%";
                RenderAnimations();
                // An empty goal is checked before a reached goal, because with target 0 the
                // missing count is also 0.
                result.Text = target == 0 ? "Укажите цель, чтобы рассчитать прохождения" : missing == 0 ? "Цель достигнута!" : $"Осталось получить: {missing:N0} конфет";
                progressCaption.Text = target == 0 ? "Путь к вашей цели" : missing == 0 ? "Цель достигнута — все конфеты собраны" : $"Собрано {Math.Min(balance, target):N0} конфет   ·   До цели ещё {missing:N0}";
                result.Visibility = target == 0 || missing == 0 ? Visibility.Visible : Visibility.Collapsed;

                // The estimates table is rebuilt from scratch on each render that gets past the
                // key check.
                estimates.Children.Clear();
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                // One double-width game column plus five equal columns gives the six columns that
                // the six titles fill.
                for (var i = 0; i < 5; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.RowDefinitions.Add(new RowDefinition());
                Row(0);
                var titles = new[] { "Мини-игра", "Конфет за заход", "Ср. время захода", "Прохождений до цели", "Всего времени", "Заходов в истории" };
                for (var i = 0; i < 6; i++)
                    Cell(0, i, titles[i], true);
                // Without a goal, each game is estimated against 0 missing candy rather than
                // against the raw missing value.
                var rows = StatisticGames.Select(g => FarmEstimates.Calculate(g, history, target > 0 ? missing : 0)).ToArray();
                // The best row is the one with the lowest known hours. Rows with no hours are
                // ignored, and ties go to the earlier game in StatisticGames.
                var best = rows.Where(v => v.Hours.HasValue)
                               .OrderBy(v => v.Hours!.Value)
                               .FirstOrDefault();
                for (var i = 0; i < rows.Length; i++)
                {
                    grid.RowDefinitions.Add(new RowDefinition());
                    var row = rows[i];
                    // Row is drawn before that row's cells, so its background border sits under
                    // the text blocks added afterward.
                    Row(i + 1, row == best);
                    Cell(i + 1, 0, row.Game);
                    Cell(i + 1, 1, row.Candy > 0 ? $"{row.Candy:N0}" : "Нет наград");
                    Cell(i + 1, 2, row.Seconds > 0 ? FarmEstimates.Duration(row.Seconds) : "Нет данных");
                    // Without a goal the run count shows 0 instead of the calculated value.
                    Cell(i + 1, 3, target == 0 ? "0" : row.Runs is {} sessions ? $"{sessions:N0}" : "Нет данных");
                    Cell(i + 1, 4, row.Hours is {} hours ? $"≈ {FarmEstimates.Duration(hours * 3600)}" : "Нужен первый заход");
                    Cell(i + 1, 5, $"{row.Samples}");
                }
                estimates.Children.Add(grid);

                // The recommendation box is hidden when no game has an hours estimate, which also
                // covers an empty history.
                recommendation.Visibility = best is null ? Visibility.Collapsed : Visibility.Visible;
                if (best is not null)
                {
                    var panel = Stack();
                    panel.Children.Add(new TextBlock { Text = "БЫСТРЕЕ ПО ВАШЕЙ ИСТОРИИ", Foreground = Brush("#74D99A"), FontSize = 11, Margin = new Thickness(0,0,0,8) });
                    panel.Children.Add(new TextBlock
                    {
                        Text = $"{best.Game}   ·   {best.Runs:N0} прохождений   ·   ≈ {FarmEstimates.Duration(best.Hours!.Value * 3600)}",
                        Foreground = Brush("#F1F3F9"), FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
                    });
                    recommendation.Child = panel;
                }

                dailyPlan.Children.Clear();
                var remainingTime = CandyDailyPlan.EventEndsAt - now;
                // Spreads the missing candy over the remaining days and rounds up. For example,
                // 1000 missing with 2.5 days left gives 400 per day. Once the event has ended this
                // is 0.
                var averagePerDay = remainingTime.TotalDays > 0 ? Math.Ceiling(missing / remainingTime.TotalDays) : 0;
                // Sums only runs with a finish time whose event-time date equals today's
                // event-time date. Unfinished runs do not count.
                var todayCandy = history.Where(r => r.Finished is {} finished && CandyDailyPlan.EventTime(finished).Date == now.Date).Sum(RunStatistics.CandyValue);
                dailyPlan.Children.Add(new TextBlock { Text = remainingTime > TimeSpan.Zero ? $"Осталось {(int)remainingTime.TotalDays} д. {remainingTime.Hours} ч. {remainingTime.Minutes} мин.   ·   Финиш {CandyDailyPlan.EventEndsAt:dd.MM.yyyy} в 00:00 МСК" : "Ивент завершён", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brush("#C4A5FF"), Margin = new Thickness(0,0,0,12) });
                dailyPlan.Children.Add(new TextBlock { Text = $"Темп на полные сутки: {averagePerDay:N0} конфет   ·   Сегодня заработано: {todayCandy:N0}", FontSize = 13, Foreground = Brush("#74D99A"), Margin = new Thickness(0,0,0,16), TextWrapping = TextWrapping.Wrap });
                // Runs per day are rounded up. At 400 candy per day and 120 candy per run, 3.33
                // becomes 4 runs, and the time is those 4 runs times the best game's seconds.
                if (best is not null && averagePerDay > 0)
                    dailyPlan.Children.Add(new TextBlock { Text = $"Вариант на день: {best.Game} — {Math.Ceiling(averagePerDay / best.Candy):N0} заходов, ≈ {FarmEstimates.Duration(Math.Ceiling(averagePerDay / best.Candy) * best.Seconds)}", Foreground = Brush("#F1F3F9"), Margin=new Thickness(0,0,0,16), TextWrapping=TextWrapping.Wrap });
                var modeBar = new WrapPanel { Margin=new Thickness(0,0,0,16) };
                foreach (var (label, view) in new[] { ("Сегодня и план", false), ("Прошлые дни", true) })
                {
                    var button = new WButton { Content=label, Padding=new Thickness(16,9,16,9), Margin=new Thickness(0,0,8,0), Background=Brush(showPastDays==view?"#15964A":"#1B2030") };
                    // Clearing the key makes the next render skip the early return, because a real
                    // key always contains separators and is never empty. Without this, switching
                    // modes would change nothing on screen.
                    button.Click += (_,_) => { showPastDays=view; this.key=""; RenderGoalTab(); };
                    modeBar.Children.Add(button);
                }
                dailyPlan.Children.Add(modeBar);
                var rowsToday = new List<Dictionary<string,object?>>();
                // Past days are computed in both modes but only used in the past-days view.
                var past = CandyDailyPlan.Past(now, target, history);
                // In the past-days view, only days with a recorded actual are listed, newest
                // first. In the upcoming view, today's plan adds the candy already earned today,
                // and the effort column divides each day's candy by the best game's candy.
                if (showPastDays)
                {
                    // Days with no actual value are counted and mentioned here instead of being
                    // listed as failures.
                    var missingPast = past.Count(d => d.Actual == null);
                    if (missingPast>0) dailyPlan.Children.Add(new TextBlock { Text=$"С 06.11 нет записей за {missingPast} дн. — они не отмечены как невыполненные.", Foreground=Brush("#8995AA"), FontSize=12, Margin=new Thickness(0,0,0,12), TextWrapping=TextWrapping.Wrap });
                    // A plus sign is added only for a surplus, since number formatting already
                    // puts a minus on a shortfall. The row is green when the actual meets or beats
                    // the plan.
                    foreach (var day in past.Where(d=>d.Actual!=null).Reverse()) rowsToday.Add(new(){{"Date",day.Date.ToString("dd.MM.yyyy")},{"Plan",day.Plan.ToString("N0")},{"Actual",day.Actual?.ToString("N0")??"—"},{"Difference",day.Actual is {} a?(a>day.Plan?"+":"")+(a-day.Plan).ToString("N0"):"—"},{"Status",day.Status},{"Ink",Brush(day.Actual>=day.Plan?"#74D99A":"#FB7185")},{"Effort","—"}});
                }
                else foreach (var day in CandyDailyPlan.Build(now, balance, target)) { var current=day.Date==now.Date;var planned=day.Candy+(current?todayCandy:0);rowsToday.Add(new(){{"Date",current?$"Сегодня · {day.Date:dd.MM}":day.Date.ToString("dd.MM.yyyy")},{"Plan",planned.ToString("N0")},{"Actual",current?todayCandy.ToString("N0"):"—"},{"Difference",day.Candy.ToString("N0")},{"Status",current?"В процессе":"Впереди"},{"Ink",Brush(current?"#38D9A9":"#A5AFC5")},{"Effort", best is null?"Нет данных":$"{Math.Ceiling(day.Candy/best.Candy):N0} · ≈ {FarmEstimates.Duration(Math.Ceiling(day.Candy/best.Candy)*best.Seconds)}"}}); }
                schedule = new Grid { MinWidth = 850 };
                foreach (var day in new double[] { 1.25, 1, 1, 1.1, 1.2, 1.6 })
                    schedule.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(day, GridUnitType.Star) });
                // The titles and field keys are paired by index, so each title heads the
                // dictionary entry at the same position. They must stay in the same order and
                // match the six schedule columns.
                this.titles = new[] { "Дата", "План, конфет", "Заработано", showPastDays?"Разница":"Осталось собрать", "Статус", "Заходы / время" };
                fields = new[] { "Date", "Plan", "Actual", "Difference", "Status", "Effort" };
                // Row 0 is the header, passed with no data. The data rows start at index 1.
                ScheduleRow(0, null);
                for (var r=0;r<rowsToday.Count;r++) ScheduleRow(r+1,rowsToday[r]);
                // With no rows, one message replaces the table. The message depends on the mode,
                // then on whether the goal is reached.
                if (rowsToday.Count == 0) dailyPlan.Children.Add(new TextBlock { Text=showPastDays?"История пока пуста.":missing==0?"Цель достигнута.":"Ивент завершён.", Foreground=Brush("#A5AFC5"), Margin=new Thickness(0,12,0,12) });
                else dailyPlan.Children.Add(new ScrollViewer { Content=schedule, MaxHeight=600, HorizontalScrollBarVisibility=ScrollBarVisibility.Auto, VerticalScrollBarVisibility=ScrollBarVisibility.Auto });

                // Draws one row background spanning all six columns. The header gets rounded top
                // corners and less height, and the best row gets the highlight brush.
                void Row(int r, bool best = false)
                {
                    var border = new System.Windows.Controls.Border
                    {
                        Background = r == 0 ? GlassTable.Header : best ? GlassTable.Highlight : GlassTable.Row(r),
                        BorderBrush = GlassTable.Line,
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        CornerRadius = r == 0 ? new CornerRadius(10, 10, 0, 0) : new CornerRadius(0),
                        MinHeight = r == 0 ? 50 : 58,
                    };
                    Grid.SetRow(border, r);
                    Grid.SetColumnSpan(border, 6);
                    grid.Children.Add(border);
                }
                // Places one text block in the estimates grid. Header cells use small muted text.
                // In data rows, column 1 is green, columns 1 and 2 are semibold, and every column
                // except the game name is right-aligned.
                void Cell(int r, int c, string text, bool header = false)
                {
                    var block = new TextBlock
                    {
                        Text = text, FontSize = header ? 11 : 13,
                        FontWeight = !header && c is 1 or 2 ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = Brush(header ? "#A5AFC5" : c == 1 ? "#74D99A" : "#F1F3F9"),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(12, 14, 12, 14), VerticalAlignment = VerticalAlignment.Center,
                        TextAlignment = c == 0 ? TextAlignment.Left : TextAlignment.Right,
                    };
                    Grid.SetRow(block, r); Grid.SetColumn(block, c); grid.Children.Add(block);
                }
            }
    }
}
