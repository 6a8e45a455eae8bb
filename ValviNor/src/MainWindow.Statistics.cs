/*
 * Builds the statistics page of the harvest menu and the helpers it uses: a hotkey-capture
 * overlay, cached frozen background brushes for game tiles, a read-only run history table and
 * cropped marker preview images. BuildStatisticsPage creates the filter buttons, summary lines,
 * tile grid, metric chart and table, then assigns a refreshStatistics closure that redraws them
 * from StatisticsHistory. The closure reads the current filter and metric from local variables
 * captured by the button and combo box handlers. It runs once before SetStatObject receives the
 * controls, once after, and again on every chart or tile-grid resize. StatisticBackground and
 * LoadMarkerPreview keep their results in static caches, so later calls reuse frozen WPF objects.
 */
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Keyboard = System.Windows.Input.Keyboard;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows;
using Forms = System.Windows.Forms;
using ValviNor.UI;

namespace ValviNor;

public sealed partial class MainWindow : Forms.Form
{
    /// <summary>
    /// Lays a key-capture box over the harvest menu's root grid and returns at once; it does
    /// nothing when the menu content is not a Border wrapping a Grid. The box only displays the
    /// pressed combination and whether GameMacros.Saunos.Shortcut accepts it, while any storing or
    /// closing is left to the changed callback.
    /// </summary>
    void ShowParkourKeyDialog(Action changed)
    {
        if (harvestMenu?.Content is not System.Windows.Controls.Border { Child: System.Windows.Controls.Grid root }) return;
        var previous = Keyboard.FocusedElement;
        // The semi-transparent overlay spans three rows and two columns of the root grid, and
        // z-index 100 keeps it above the page content beneath.
        var overlay = new System.Windows.Controls.Grid { Background = Brush("#B5090B12") };
        Grid.SetRowSpan(overlay, 3);
        Grid.SetColumnSpan(overlay, 2);
        Panel.SetZIndex(overlay, 100);
        var stack = Stack();
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = "Горячая клавиша", FontSize = 21, FontWeight = System.Windows.FontWeights.SemiBold });
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = "Автопрохождение моста", Foreground = Brush("#74D99A"), Margin = new System.Windows.Thickness(0, 8, 0, 22) });
        var captured = Stack();
        captured.Children.Add(new System.Windows.Controls.TextBlock { Text = "Нажмите клавишу или сочетание", FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 15, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
        captured.Children.Add(new System.Windows.Controls.TextBlock { Text = "Например: NumPad 6 или Ctrl + Q", Foreground = Brush("#9299AD"), FontSize = 11, Margin = new System.Windows.Thickness(0, 9, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
        stack.Children.Add(new System.Windows.Controls.Border { Background = Brush("#14251C"), BorderBrush = Brush("#294C38"), BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(10), Padding = new System.Windows.Thickness(18), Child = captured });
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = "Del — убрать клавишу\nEsc — отменить назначение", Foreground = Brush("#B6BDD0"), Margin = new System.Windows.Thickness(0, 20, 0, 0) });
        // Focusable must be true for the border to take keyboard focus at the end of the method
        // and so receive PreviewKeyDown.
        var box = new System.Windows.Controls.Border { Focusable = true, Width = 440, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Background = Brush("#161B29"), BorderBrush = Brush("#294C38"), BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(16), Padding = new System.Windows.Thickness(28), Child = stack };
        box.PreviewKeyDown += (_, keyEvent) =>
        {
            // Every key is marked handled, including Escape and lone modifiers, so none of them
            // reach the page underneath while the box has focus.
            keyEvent.Handled = true;
            // Escape calls changed without updating the displayed combination.
            if (keyEvent.Key == Key.Escape) { changed(); return; }
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+Q is read as Q with the Alt modifier and not as System.
            var key = keyEvent.Key == Key.System ? keyEvent.SystemKey : keyEvent.Key;
            // A lone Shift, Ctrl or Alt press is ignored, so the user can hold a modifier and then
            // press the main key without the display changing early.
            if (key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt) return;
            var modifiers = System.Windows.Input.ModifierKeys.None;
            // Modifiers are read from the physical state of both the left and right keys. For Ctrl
            // held with Q, modifiers becomes Control and the text reads "Control + Q".
            if (keyEvent.KeyboardDevice.IsKeyDown(Key.LeftShift) || keyEvent.KeyboardDevice.IsKeyDown(Key.RightShift)) modifiers |= System.Windows.Input.ModifierKeys.Shift;
            if (keyEvent.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || keyEvent.KeyboardDevice.IsKeyDown(Key.RightCtrl)) modifiers |= System.Windows.Input.ModifierKeys.Control;
            if (keyEvent.KeyboardDevice.IsKeyDown(Key.LeftAlt) || keyEvent.KeyboardDevice.IsKeyDown(Key.RightAlt)) modifiers |= System.Windows.Input.ModifierKeys.Alt;
            // The hint area is replaced with the captured combination, followed by a status line
            // that reports an unsupported key when Shortcut returns null.
            captured.Children.Clear();
            captured.Children.Add(new System.Windows.Controls.TextBlock { Text = (modifiers == System.Windows.Input.ModifierKeys.None ? "" : modifiers + " + ") + key, FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 15, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            captured.Children.Add(new System.Windows.Controls.TextBlock { Text = GameMacros.Saunos.Shortcut(modifiers, key) is null ? "Эта клавиша не поддерживается" : "Нажмите Esc, если раскладка изменилась", Foreground = Brush("#9299AD"), FontSize = 11, Margin = new System.Windows.Thickness(0, 9, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            // changed runs after every non-modifier key, whether or not Shortcut accepted it.
            changed();
        };
        overlay.Children.Add(box);
        root.Children.Add(overlay);
        // Both calls are made: Focus sets logical focus, and Keyboard.Focus gives the box the
        // keyboard focus that PreviewKeyDown depends on.
        box.Focus();
        Keyboard.Focus(box);
    }

    /// <summary>
    /// Returns a frozen tile brush for a game, built once per name and then served from
    /// StatisticBackgroundCache. Each of the five known names maps to an embedded PNG, drawn over a
    /// dark base with a translucent darkening layer on top. Any other name gets a diagonal
    /// three-stop gradient instead. For a known name whose resource is missing, only the dark base
    /// is drawn.
    /// </summary>
    static Brush StatisticBackground(string game)
    {
        if (StatisticBackgroundCache.TryGetValue(game, out var brush)) return brush;
        var assetName = game switch
        {
            "Хижина в лесу" => "cabin",
            "Потерянная кассета" => "cassette",
            "Корабль-призрак" => "ship",
            "Хэллоуинская западня" => "trap",
            "Людоеды" => "cannibals",
            _ => null
        };
        // Everything is drawn into a fixed 1200×600 region, and the brush's UniformToFill stretch
        // then fills any tile size while cropping the overflow.
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
        {
            var region = new Rect(0, 0, 1200, 600);
            context.DrawRectangle(new SolidColorBrush(Color.FromRgb(13, 18, 29)), null, region);
            if (assetName is not null)
            {
                // The resource name is built from the asset name; for example, cabin gives
                // ValviNor.assets.statistics_cabin.png. A null stream skips the image without an
                // error.
                using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream($"ValviNor.assets.statistics_{assetName}.png");
                if (stream is not null)
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad decodes the image fully during EndInit, so the stream can be disposed
                    // when the using block ends. DecodePixelWidth 1400 limits the decoded size.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.DecodePixelWidth = 1400;
                    image.StreamSource = stream;
                    image.EndInit();
                    // Freezing makes the bitmap immutable, so it can be shared by the cached
                    // drawing.
                    image.Freeze();
                    context.DrawImage(image, region);
                    context.DrawRectangle(new SolidColorBrush(Color.FromArgb(100, 10, 14, 24)), null, region);
                }
            }
            else
            {
                var fallback = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
                fallback.GradientStops.Add(new GradientStop(Color.FromRgb(17, 50, 48), 0));
                fallback.GradientStops.Add(new GradientStop(Color.FromRgb(15, 21, 34), .5));
                fallback.GradientStops.Add(new GradientStop(Color.FromRgb(37, 24, 52), 1));
                context.DrawRectangle(fallback, null, region);
            }
        }
        // The drawing and the brush are both frozen before caching, so one instance can be shared
        // by every tile that shows this game.
        drawing.Freeze();
        var result = new DrawingBrush(drawing) { Stretch = Stretch.UniformToFill };
        result.Freeze();
        StatisticBackgroundCache[game] = result;
        return result;
    }

    /// <summary>
    /// Chooses the run source: the preview array when it is set, an empty array in demo mode, and
    /// the shared history otherwise. Only runs whose OwnerName matches the current user, ignoring
    /// case, are kept, ordered newest first.
    /// </summary>
    RunStatistics.Run[] StatisticsHistory()
    {
        var source = statisticsPreview ?? (demoMode ? Array.Empty<RunStatistics.Run>() : RunStatistics.Shared.History);
        return source.Where(r => r.OwnerName.Equals(RunStatistics.Shared.User, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => r.Finished).ToArray();
    }

    /// <summary>
    /// Builds a read-only, row- and column-virtualized table with five star-sized columns whose
    /// widths keep the ratio 1.7 : 2.5 : 1 : 1 : 1, each at least 90 pixels wide.
    /// </summary>
    DataGrid RunHistoryTable()
    {
        var table = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false,
            CanUserResizeRows = false, CanUserReorderColumns = false, HeadersVisibility = DataGridHeadersVisibility.Column,
            RowHeight = 48, ColumnHeaderHeight = 42, FontSize = 12, Background = Brushes.Transparent,
            Foreground = Brush("#F1F3F9"), RowBackground = GlassTable.Odd, AlternatingRowBackground = GlassTable.Even,
            BorderThickness = new Thickness(0), HorizontalGridLinesBrush = GlassTable.Line, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            MinHeight = 180, MaxHeight = 650,
            EnableRowVirtualization = true, EnableColumnVirtualization = true, SelectionUnit = DataGridSelectionUnit.FullRow
        };
        // Each tuple holds the header text, the bound property name and the star weight. Bindings
        // resolve by name against whatever objects become ItemsSource, so the anonymous rows built
        // in refreshStatistics must keep these property names.
        foreach (var column in new[] { ("Дата и время", nameof(RunStatistics.Run.Finished), 1.7), ("Мини-игра", nameof(RunStatistics.Run.Game), 2.5), ("Время", nameof(RunStatistics.Run.Duration), 1.0), ("Опыт", nameof(RunStatistics.Run.Experience), 1.0), ("Конфеты", nameof(RunStatistics.Run.Candy), 1.0) })
        {
            // The Experience and Candy columns are right-aligned; Candy also gets a green
            // foreground.
            bool numeric = column.Item2 is nameof(RunStatistics.Run.Experience) or nameof(RunStatistics.Run.Candy);
            var numericStyle = new Style(typeof(TextBlock));
            numericStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            numericStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(14, 0, 18, 0)));
            numericStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, numeric ? TextAlignment.Right : TextAlignment.Left));
            if (column.Item2 == nameof(RunStatistics.Run.Candy)) numericStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brush("#74D99A")));
            table.Columns.Add(new DataGridTextColumn { Header = column.Item1, Binding = new System.Windows.Data.Binding(column.Item2), Width = new DataGridLength(column.Item3, DataGridLengthUnitType.Star), MinWidth = 90, ElementStyle = numericStyle });
        }
        var cell = new Style(typeof(DataGridCell));
        cell.Setters.Add(new Setter(System.Windows.Controls.Control.BorderThicknessProperty, new Thickness(0)));
        // Removing cell borders and the focus visual hides the default dashed focus rectangle. The
        // trigger swaps the default selection colors for the glass highlight with light text.
        cell.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        var selected = new Trigger { Property = System.Windows.Controls.DataGridCell.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, GlassTable.Highlight));
        selected.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, Brush("#F1F3F9")));
        cell.Triggers.Add(selected);
        table.CellStyle = cell;
        var header = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
        header.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, GlassTable.Header));
        header.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, Brush("#9299AD")));
        header.Setters.Add(new Setter(System.Windows.Controls.Control.FontSizeProperty, 11.0));
        header.Setters.Add(new Setter(System.Windows.Controls.Control.BorderThicknessProperty, new Thickness(0)));
        header.Setters.Add(new Setter(System.Windows.Controls.Control.PaddingProperty, new Thickness(14, 10, 18, 10)));
        table.ColumnHeaderStyle = header;
        // Right alignment is chosen by header text, so renaming the Опыт or Конфеты headers above
        // would leave them left-aligned. Each derived style is based on the shared header style,
        // so its setters carry over.
        foreach (var column in table.Columns.Where(c => Equals(c.Header, "Опыт") || Equals(c.Header, "Конфеты")))
        {
            var rightHeader = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), header);
            rightHeader.Setters.Add(new Setter(System.Windows.Controls.Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Right));
            column.HeaderStyle = rightHeader;
        }
        return table;
    }

    /// <summary>
    /// Appends the page to harvestMenu.PageContent in order: filter buttons, a count line, the tile
    /// grid, a summary line, then a card holding the chart and a card holding the table. The locals
    /// selected, metric, lastKey, daily and the layout pair are captured by handlers and by the
    /// refreshStatistics closure, so their values persist between refreshes.
    /// </summary>
    void BuildStatisticsPage()
    {
        string selected = "Все", lastKey = "";
        int metric = 0;
        var filters = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 0, 0, 16) };
        var buttons = new Dictionary<string, System.Windows.Controls.Button>();
        // Creates one button per known game, preceded by Все, which selects every game. The
        // dictionary lets each refresh restyle whichever button is selected.
        foreach (var game in new[] { "Все" }.Concat(StatisticGames))
        {
            var button = new System.Windows.Controls.Button { Content = game, Tag = "demo-navigation", Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(14, 9, 14, 9) };
            // refreshStatistics is called through ?. because it is only assigned later in this
            // method.
            button.Click += (_, _) => { selected = game; refreshStatistics?.Invoke(); };
            buttons[game] = button;
            filters.Children.Add(button);
        }
        harvestMenu.PageContent.Children.Add(filters);
        var identity = new System.Windows.Controls.TextBlock { Foreground = Brush("#9299AD"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16), FontSize = 12 };
        harvestMenu.PageContent.Children.Add(identity);

        var cards = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        cards.ColumnDefinitions.Add(new ColumnDefinition());
        cards.ColumnDefinitions.Add(new ColumnDefinition());
        harvestMenu.PageContent.Children.Add(cards);
        var active = new System.Windows.Controls.TextBlock { Foreground = Brush("#9299AD"), Margin = new Thickness(0, 0, 0, 16), FontSize = 12 };
        harvestMenu.PageContent.Children.Add(active);

        var range = Stack();
        var chart = new System.Windows.Controls.Canvas { Height = 240, Margin = new Thickness(0, 12, 0, 0), ClipToBounds = true };
        // The combo box index becomes the metric: 0 is candy, 1 experience, 2 run count and 3
        // duration. Its SelectionChanged handler copies the index into metric and refreshes.
        range.Children.Add(new System.Windows.Controls.ComboBox { Width = 170, Tag = "demo-navigation", ItemsSource = new[] { "Конфеты", "Опыт", "Прохождения", "Время" }, SelectedIndex = 0, HorizontalAlignment = System.Windows.HorizontalAlignment.Left });
        ((System.Windows.Controls.ComboBox)range.Children[0]).SelectionChanged += (_, _) => { metric = ((System.Windows.Controls.ComboBox)range.Children[0]).SelectedIndex; refreshStatistics?.Invoke(); };
        var legend = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        // Legend entries and chart traces use the same index into StatisticGames and
        // StatisticColors, so the two arrays must stay aligned.
        for (int i = 0; i < StatisticGames.Length; i++)
            legend.Children.Add(new System.Windows.Controls.TextBlock { Text = "● " + StatisticGames[i], Foreground = Brush(StatisticColors[i]), Margin = new Thickness(0, 0, 14, 8), FontSize = 11 });
        range.Children.Add(legend);
        range.Children.Add(chart);
        (DateTime Key, RunStatistics.Run[] Runs)[] daily = Array.Empty<(DateTime, RunStatistics.Run[])>();
        // The chart is drawn only once it has a usable width, so its first layout pass and every
        // later resize trigger a redraw.
        chart.SizeChanged += (_, _) => refreshStatistics?.Invoke();
        AddCard("Статистика по дням", "Выберите показатель. Каждая линия — отдельная мини-игра, от первого дня сохранённой истории.", range);
        var table = RunHistoryTable();
        AddCard("История прохождений", "Награды без подтверждённого значения показаны как 0. Хижина — 450, кассета — 1 500, корабль — 750 конфет.", table);
        // Starting values of -1 and an empty string force the tile grid to be built on the first
        // refresh.
        int layoutColumns = -1; string layoutGame = "";
        refreshStatistics = () =>
        {
            var history = StatisticsHistory();
            // In the all-games view, the tile count is the larger of the known-game count and the
            // number of distinct games in history. A single selected game gets one tile.
            int gameTiles = selected == "Все" ? Math.Max(StatisticGames.Length, history.Select(h => h.Game).Concat(Array.Empty<string>()).Distinct().Count()) : 1;
            // The tile grid uses three columns at 1220 pixels or wider and two columns otherwise.
            int columns = cards.ActualWidth >= 1220 ? 3 : 2;
            // Tiles are rebuilt only when the column count or the selected game changes, not on every refresh.
            if (columns != layoutColumns || selected != layoutGame)
            {
                cards.Children.Clear(); cards.RowDefinitions.Clear(); cards.ColumnDefinitions.Clear();
                for (int i = 0; i < columns; i++) cards.ColumnDefinitions.Add(new ColumnDefinition());
                // Three extra tiles follow the game tiles and are hidden with opacity 0. Rows are
                // added until rows times columns covers every tile; for example, 5 game tiles plus
                // 3 extras make 8, which need 3 rows of 3 columns.
                int tiles = gameTiles + 3;
                for (int i = 0; i * columns < tiles; i++) cards.RowDefinitions.Add(new RowDefinition());
                for (int i = 0; i < tiles; i++)
                {
                    // Tile i takes the i-th name from the known games followed by any other game
                    // seen in history, without duplicates. In a single-game view, that game's
                    // background is used.
                    var visual = i < gameTiles ? StatisticBackground(selected == "Все" ? StatisticGames.Concat(history.Select(h => h.Game)).Distinct().ElementAt(i) : selected) : Brushes.Transparent;
                    var tile = new System.Windows.Controls.Border { Height = 128, CornerRadius = new CornerRadius(18), Background = visual, Margin = new Thickness(6), ClipToBounds = true, Tag = "demo-decorative-tile" };
                    if (i >= gameTiles) tile.Opacity = 0;
                    // Tiles fill the grid row by row; with two columns, tile 4 lands in row 2,
                    // column 0.
                    Grid.SetRow(tile, i / columns); Grid.SetColumn(tile, i % columns); Panel.SetZIndex(tile, 3);
                    cards.Children.Add(tile);
                }
                layoutColumns = columns; layoutGame = selected;
            }
            // Restyles every filter button on each refresh, so only the current selection shows
            // red with white bold text and the selected tag.
            foreach (var item in buttons)
            {
                bool isSelected = item.Key == selected;
                item.Value.Background = isSelected ? Brush("#B42318") : Brush("#171D2B");
                item.Value.Foreground = isSelected ? Brushes.White : Brush("#9299AD");
                item.Value.BorderBrush = isSelected ? Brush("#FF6B4A") : Brush("#2A3345");
                item.Value.FontWeight = isSelected ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
                item.Value.Tag = isSelected ? "demo-navigation-selected" : "demo-navigation";
            }
            identity.Text = $"Мини-игры: {history.Length}";

            // LINQ Sum over the nullable candy and experience values skips nulls, so runs without
            // a recorded reward add nothing to the totals.
            active.Text = selected == "Все"
                ? $"Всего прохождений: {history.Length}   |   конфеты: {history.Sum(r => r.Candy)}   |   опыт: {history.Sum(r => r.Experience)}"
                : $"{selected}:  прохождений — {history.Count(r => r.Game == selected)}   |   конфеты — {history.Where(r => r.Game == selected).Sum(r => r.Candy)}   |   опыт — {history.Where(r => r.Game == selected).Sum(r => r.Experience)}";
            // The table shows the ten newest runs matching the filter, projected into rows whose
            // property names match the column bindings. Duration is split into minutes and
            // remainder with two-digit padding, so 125 becomes 02:05.
            table.ItemsSource = history.Where(r => selected == "Все" || r.Game == selected).OrderByDescending(r => r.Finished).Take(10)
                .Select(r => new { Finished = r.LocalFinished.ToString("dd MMM HH:mm"), Game = r.Game, Duration = $"{r.Duration / 60:00}:{r.Duration % 60:00}", Experience = r.Experience == 0 ? "0" : r.Experience.ToString(), Candy = r.Candy }).ToArray();
            // The metric and the chart's width are part of the key, so a metric switch or a resize redraws.
            string key = selected + "|" + metric + "|" + chart.ActualWidth + "|" + string.Join(",", history.Where(r => selected == "Все" || r.Game == selected).Select(r => r.Id));
            // Skips the redraw when nothing has changed and the chart already has a usable width.
            if (key == lastKey && chart.ActualWidth > 24) return;
            lastKey = key;
            chart.Children.Clear();
            // Groups the matching runs by local calendar date in ascending order. The result is
            // kept in daily, which the traces below read from.
            daily = (selected == "Все" ? history : history.Where(r => r.Game == selected)).GroupBy(r => r.LocalFinished.Date).OrderBy(d => d.Key)
                .Select(g => (g.Key, g.ToArray())).ToArray();
            // Below 24 pixels nothing is drawn. lastKey is already stored, but the width is part
            // of the key, so the next resize still redraws.
            if (chart.ActualWidth <= 24) return;
            // The y-axis labels take the left 56 pixels. The plot runs from y 12 to y 102, so
            // plotHeight is 90.
            double left = 56, width = Math.Max(120, chart.ActualWidth - left - 18), bottom = 102, top = 12, plotHeight = bottom - top;
            // Selects the value each run contributes: a missing candy or experience value counts
            // as 0, and the run-count metric counts every run as 1.
            Func<RunStatistics.Run, int> value = metric == 1 ? r => r.Experience ?? 0 : metric == 2 ? _ => 1 : metric == 3 ? r => r.Duration : r => r.Candy ?? 0;
            // The axis spans the hourly values each trace plots (24 per game), not single runs.
            int[] plotted = daily.SelectMany(d => d.Item2).GroupBy(r => r.Game).SelectMany(g => Enumerable.Range(0, 24).Select(h => g.Where(r => r.LocalFinished.Hour == h).Sum(value))).ToArray();
            // The maximum is at least 1 so the scale divisors are never zero; with no runs the
            // range is 0 to 1.
            int maximum = plotted.Length > 0 ? Math.Max(1, plotted.Max()) : 1, minimum = plotted.Length > 0 ? plotted.Min() : 0;
            double gloomSpan = metric == 0 ? 5.0 * 15360 : 0;
            // For candy only, the minimum is raised so the range spans at most 5 × 15360 = 76800.
            // For example, a maximum of 100000 lifts the minimum to at least 23200.
            if (gloomSpan > 0) minimum = Math.Max(minimum, maximum - (int)gloomSpan);
            // yTop and yBottom extend past the plot by amounts that grow with the range, capped at
            // 40 and 28 pixels. With a range of 100, yTop is 12 − 15 = −3 and yBottom is 102 + 3 =
            // 105.
            double yTop = top - Math.Min(40, 10 + (maximum - minimum) * .05), yBottom = bottom + Math.Min(28, (maximum - minimum) * .03);
            // Labels run from top to bottom, so index 0 is the maximum. For 0 to 100 they read
            // 100, 80, 60, 40, 20, 0. Duration labels come from ProgressFormat instead.
            string[] labels = metric == 3 ? RunStatistics.ProgressFormat.DurationAxisLabels(minimum, maximum, 6) : Enumerable.Range(0, 6).Select(i => ((int)Math.Round(minimum + (maximum - minimum) * (5 - i) / 5.0)).ToString()).ToArray();
            for (int i = 0; i < 6; i++)
            {
                // Six grid lines sit at y 12, 30, 48, 66, 84 and 102, matching the six labels.
                double y = top + plotHeight * i / 5;
                chart.Children.Add(new System.Windows.Shapes.Line { X1 = left, Y1 = y, X2 = chart.ActualWidth - 8, Y2 = y, Stroke = Brush("#222938"), StrokeThickness = 1 });
                chart.Children.Add(new System.Windows.Controls.TextBlock { Text = labels[i], Foreground = Brush("#7E8699"), FontSize = 9, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Width = 48, TextAlignment = TextAlignment.Right });
                // Index ^1 is the label just added; it is placed at the left edge, 7 pixels above
                // its grid line.
                System.Windows.Controls.Canvas.SetLeft(chart.Children[^1], 0); System.Windows.Controls.Canvas.SetTop(chart.Children[^1], y - 7);
            }
            // One trace per known game (the legend's). The x axis is the hour of day from 0 to 23, with
            // values summed into local-hour buckets across all days, not one point per day.
            foreach (var item in daily.SelectMany(d => d.Item2.Select(r => (r.Game, Value: value(r), Day: d.Key, Run: r))).GroupBy(i => i.Game).Where(g => StatisticGames.Contains(g.Key)))
            {
                // Two 24-slot arrays, indexed by local hour, collect each run's value sum and run
                // count.
                double[] sums = Enumerable.Repeat(0, 24).Select(_ => 0d).ToArray();
                int[] counts = new int[24];
                foreach (var run in item.Select(i => i.Run))
                {
                    int hour = run.LocalFinished.Hour;
                    sums[hour] += value(run);
                    counts[hour]++;
                }
                var metricValues = sums;
                // For the run-count metric, the counts replace the sums; they are equal anyway,
                // because that metric's value is 1 per run.
                if (metric == 2) metricValues = counts.Select(i => (double)i).ToArray();
                // For candy, each trace is scaled from its own lowest hourly value; the other
                // metrics share the minimum and maximum computed above.
                double traceMinimum = gloomSpan > 0 ? metricValues.Min(v => v) : minimum;
                double traceMaximum = gloomSpan > 0 ? Math.Max(maximum, (float)metricValues.Max(v => v)) : maximum;
                // Traces for these two games are drawn dashed and fainter, with larger dots and no
                // dots at either end.
                bool isGloom = string.Equals(item.Key, "Хижина в лесу", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(item.Key, "Корабль-призрак", StringComparison.OrdinalIgnoreCase);
                // When one of these two games has any positive hourly value, faint filled shapes
                // and two "слом листа" labels in the game's color are drawn beneath its line.
                if (isGloom && metricValues.Any(v => v > 0))
                {
                    const int halfHeight = 15360;
                    var bandHull = new SortedSet<int>();
                    for (int i = 0; i < metricValues.Length; i++)
                    {
                        int center = (int)metricValues[i];
                        bandHull.Add(Math.Max(0, center - halfHeight));
                        bandHull.Add(Math.Min(maximum, center + halfHeight));
                    }

                    var bandTop = new System.Windows.Media.PointCollection();
                    foreach (int level in bandHull)
                    {
                        double x = left + (chart.ActualWidth - left - 12) * level / System.Math.Max(1, maximum);
                        bandTop.Add(new Point(x, yTop));
                        bandTop.Add(new Point(x, yBottom));
                    }

                    chart.Children.Add(new System.Windows.Shapes.Polygon { Points = bandTop, Fill = Brush(StatisticColors[Array.IndexOf(StatisticGames, item.Key)]), Opacity = 0.04 });
                    double chopX1 = left + (chart.ActualWidth - left - 12) * (maximum - 4096) / System.Math.Max(1, maximum);
                    double chopX2 = left + (chart.ActualWidth - left - 12) * (maximum - 3072) / System.Math.Max(1, maximum);
                    double chopXMid = (chopX1 + chopX2) / 2;
                    chart.Children.Add(new System.Windows.Shapes.Polygon { Points = new System.Windows.Media.PointCollection { new Point(chopX1, yTop), new Point(chopX1 + 18, yTop), new Point(chopX2, yTop + 22) }, Fill = Brush(StatisticColors[Array.IndexOf(StatisticGames, item.Key)]), Opacity = 0.10 });
                    chart.Children.Add(new System.Windows.Shapes.Polygon { Points = new System.Windows.Media.PointCollection { new Point(chopX1, yBottom), new Point(chopX1 + 18, yBottom), new Point(chopX2, yBottom - 22) }, Fill = Brush(StatisticColors[Array.IndexOf(StatisticGames, item.Key)]), Opacity = 0.10 });
                    for (double fx = chopX1; fx <= chopX2 + 18; fx += 10)
                    {
                        chart.Children.Add(new System.Windows.Shapes.Line { X1 = fx - (chopX2 - fx) * (gloomSpan > 0 && minimum < metricValues[0] ? 1 : 0), Y1 = yTop, X2 = fx, Y2 = yTop + 1, Stroke = Brushes.Transparent });
                        chart.Children.Add(new System.Windows.Shapes.Line { X1 = fx, Y1 = yBottom, X2 = fx - 2 + ((fx - chopX1) % 20), Y2 = yBottom - 1, Stroke = Brushes.Transparent });
                    }
                    chart.Children.Add(new System.Windows.Controls.TextBlock { Text = "слом листа", Foreground = Brush("#5B687A"), FontSize = 8, Margin = new Thickness(chopXMid - 22, yTop + 24, 0, 0) });
                    chart.Children.Add(new System.Windows.Controls.TextBlock { Text = "слом листа", Foreground = Brush("#5B687A"), FontSize = 8, Margin = new Thickness(chopXMid - 22, yBottom - 23, 0, 0) });
                    var liquid = new System.Windows.Media.PointCollection();
                    // The filled area follows the same hourly values, scaled by the shared minimum
                    // and maximum without clamping, and is closed down to the bottom edge.
                    for (int i = 0; i < metricValues.Length; i++) liquid.Add(new Point(left + (chart.ActualWidth - left - 12) * (i > 0 && double.IsFinite(metricValues[i]) ? i / (double)System.Math.Max(1, metricValues.Length - 1) : 0), bottom - plotHeight * (metricValues[i] - minimum) / System.Math.Max(1, maximum - minimum)));
                    liquid.Add(new Point(left + (chart.ActualWidth - left - 12), bottom));
                    liquid.Add(new Point(left, bottom));
                    chart.Children.Add(new System.Windows.Shapes.Polygon { Points = liquid, Fill = Brush(StatisticColors[Array.IndexOf(StatisticGames, item.Key)]), Opacity = .10 });
                }
                var points = new System.Windows.Media.PointCollection();
                // Hour i is placed at left + (chart width − left − 12) × i / 23. Each y value is
                // clamped into the trace's range, so on a 600-pixel chart hour 23 sits at x 588,
                // and a value equal to the trace maximum sits at y 12.
                for (int i = 0; i < metricValues.Length; i++) points.Add(new Point(left + (chart.ActualWidth - left - 12) * (i > 0 && double.IsFinite(metricValues[i]) ? i / (double)Math.Max(1, metricValues.Length - 1) : 0), bottom - plotHeight * Math.Clamp(metricValues[i] - traceMinimum, 0, Math.Max(1, traceMaximum - traceMinimum)) / Math.Max(1, traceMaximum - traceMinimum)));
                chart.Children.Add(new System.Windows.Shapes.Polyline { Points = points, Stroke = Brush(StatisticColors[Array.IndexOf(StatisticGames, item.Key)]), StrokeThickness = isGloom ? 1.7 : 1.35, Opacity = isGloom ? .55 : .95, StrokeDashArray = isGloom ? new System.Windows.Media.DoubleCollection { 12, 10 } : null });
                // A dot is centered on each point by offsetting it half its size up and to the
                // left.
                for (int index = 0; index < points.Count; index++) if (!(isGloom && (index == 0 || index == points.Count - 1)))
                    chart.Children.Add(new System.Windows.Shapes.Ellipse { Width = isGloom ? 5.5 : 4, Height = isGloom ? 5.5 : 4, Fill = Brush(StatisticColors[Array.IndexOf(StatisticGames, item.Key)]), Stroke = Brush(isGloom ? "#151B2A" : "#0F121E"), StrokeThickness = isGloom ? 1.4 : 1, Margin = new Thickness(points[index].X - (isGloom ? 2.75 : 2), points[index].Y - (isGloom ? 2.75 : 2), 0, 0) });
                // The game name is right-aligned in a 108-pixel box ending near the last point, 19
                // pixels above it, and is never placed left of the plot edge.
                double lx = left + (chart.ActualWidth - left - 12) * (metricValues.Length - 1) / Math.Max(1, metricValues.Length - 1) - 112;
                chart.Children.Add(new System.Windows.Controls.TextBlock { Text = item.Key, Foreground = Brush(StatisticColors[Array.IndexOf(StatisticGames, item.Key)]), FontSize = 10, Width = 108, TextAlignment = TextAlignment.Right, Margin = new Thickness(Math.Max(left, lx), points[^1].Y - 19, 0, 0) });
            }
        };
        // The first call builds the tiles and the table and records lastKey; the chart itself
        // waits for a usable width.
        refreshStatistics();
        // Resizing the tile grid can switch between two and three columns, which rebuilds the
        // tiles.
        cards.SizeChanged += (_, _) => refreshStatistics();
        // From here the period tables, game cards and daily chart of SetStatObject refresh these controls.
        SetStatObject(chart, cards, identity, active, buttons, table, () => metric);
        refreshStatistics();
    }

    /// <summary>
    /// Returns a 256×256 WPF image of a marker, cropped to DigitMarkers.VisibleBounds and scaled to
    /// fit 252 pixels while keeping its aspect ratio, centered on a transparent canvas. Results are
    /// cached only when a key is given; with a cached key, the stream is not read at all. For
    /// bounds of 100×50, the scale is 2.52, so the crop is drawn at 252×126 from (2, 65).
    /// </summary>
    static BitmapSource LoadMarkerPreview(Stream stream, string? key = null)
    {
        if (key is null || !previewCache.TryGetValue(key, out var image))
        {
            using var source = new MemoryStream();
            // The input is copied into a separate memory stream from which the GDI+ bitmap is
            // decoded; both are disposed when the method returns.
            stream.CopyTo(source);
            source.Position = 0;
            using var bitmap = new System.Drawing.Bitmap(source);
            var bounds = DigitMarkers.VisibleBounds(bitmap);
            using var result = new System.Drawing.Bitmap(256, 256, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var graphics = System.Drawing.Graphics.FromImage(result))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                float scale = Math.Min(252f / bounds.Width, 252f / bounds.Height);
                graphics.DrawImage(bitmap, new System.Drawing.RectangleF((256 - bounds.Width * scale) / 2, (256 - bounds.Height * scale) / 2, bounds.Width * scale, bounds.Height * scale), bounds, System.Drawing.GraphicsUnit.Pixel);
            }
            using var png = new MemoryStream();
            // The scaled GDI+ bitmap is round-tripped through PNG bytes to become a WPF
            // BitmapImage. OnLoad decodes the bytes during EndInit, so the png stream can be
            // disposed afterwards.
            result.Save(png, ImageFormat.Png);
            png.Position = 0;
            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.StreamSource = png;
            bitmapImage.EndInit();
            bitmapImage.Freeze();
            image = bitmapImage;
            if (key is not null) previewCache[key] = image;
        }
        return image;
    }

    /// <summary>
    /// Wraps the preview in a 58×58 Image. High-quality scaling and disabled pixel snapping keep
    /// the 256-pixel source smooth at that size.
    /// </summary>
    static Image CreateMarkerPreview(Stream stream, string? key = null)
    {
        var image = new Image
        {
            Source = LoadMarkerPreview(stream, key), Width = 58, Height = 58, Stretch = Stretch.Uniform,
            UseLayoutRounding = false, SnapsToDevicePixels = false
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }
}
