/*
 * Shows fishing catch statistics for one server and owner profile over a chosen time period, drawn
 * either as a dashboard (summary cards, most frequent species, catch feed) or, in collection mode,
 * as a species atlas. A two-second dispatcher timer calls Refresh while the panel is loaded.
 * Refresh builds a signature from the shared statistics revision and the current account, and it
 * rebuilds the profile list only when that signature changes. Draw clears the body and rebuilds it
 * from FishingStatistics.Shared history, and it runs whenever either combo box selection changes.
 */
namespace ValviNor.UI;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

internal sealed class FishingStatisticsView : StackPanel
{
    /// <summary>
    /// Record value equality on Server and Owner lets Refresh match a freshly built item to the
    /// previous selection, even though every refresh creates new instances. ToString supplies the
    /// combo box display text.
    /// </summary>
    private sealed record Profile(string Server, string Owner)
    {
        public override string ToString() => $"{Server} · {Owner}";
    }

    /// <summary>
    /// Set once at construction and read only in Draw, where it switches the layout from the
    /// dashboard to the atlas.
    /// </summary>
    private readonly bool collection;
    private readonly ComboBox profiles = new() { MinWidth = 210, Margin = new Thickness(0, 0, 12, 0) };
    private readonly ComboBox period = new() { MinWidth = 140, ItemsSource = new[] { "Всё время", "Сегодня", "7 дней", "30 дней" }, SelectedIndex = 0 };
    private readonly StackPanel body = new();
    private readonly System.Windows.Controls.TextBlock sync = new() { FontSize = 11, Foreground = AppTheme.Token("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 16) };
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Starts empty, while every computed key contains colons, so the first Refresh always rebuilds
    /// the profile list.
    /// </summary>
    private string signature = "";
    internal FishingStatisticsView(bool collection = false)
    {
        this.collection = collection;
        var controls = new WrapPanel();
        controls.Children.Add(profiles);
        controls.Children.Add(period);
        Children.Add(controls);
        Children.Add(sync);
        Children.Add(body);
        profiles.SelectionChanged += (_, _) => Draw();
        period.SelectionChanged += (_, _) => Draw();
        timer.Tick += (_, _) => Refresh();
        // Refreshing on load picks up changes made while the panel was unloaded and the timer was
        // stopped.
        Loaded += (_, _) =>
        {
            Refresh();
            timer.Start();
        };
        Unloaded += (_, _) => timer.Stop();
        Refresh();
    }

    internal void Refresh()
    {
        var stats = FishingStatistics.Shared;
        var current = GameAccounts.Current;
        // For example, revision 5 with server EU and nickname Bob gives "5:EU:Bob", and a null
        // account gives "5::".
        var next = stats.Revision + ":" + current?.Server + ":" + current?.Nickname;
        // The status text is updated on every tick, even when the early return below skips the
        // rebuild.
        sync.Text = stats.Status;
        if (next == signature) return;
        signature = next;
        var old = profiles.SelectedItem as Profile;
        var items = stats.Profiles().Select(p => new Profile(p.Item1, p.Item2)).ToList();
        // A current account with no recorded history is added at the top, so it can still be
        // selected and shows empty statistics.
        if (current is not null && !items.Any(p => p.Server == current.Server && p.Owner == current.Nickname)) items.Insert(0, new(current.Server, current.Nickname));
        profiles.ItemsSource = items;
        // Keeps the previous profile if it is still listed and otherwise falls back to the first
        // one. The result is null when the list is empty.
        profiles.SelectedItem = items.FirstOrDefault(x => x == old) ?? items.FirstOrDefault();
        // Redraws explicitly, because the data revision may have changed while the same profile
        // stays selected.
        Draw();
    }

    private static TextBlock Text(string text, double size = 12, bool bold = false) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = AppTheme.Token("Text"),
        TextWrapping = TextWrapping.Wrap
    };
    private static Border Card(UIElement content) => new()
    {
        Child = content,
        Padding = new Thickness(18),
        CornerRadius = new CornerRadius(14),
        Background = AppTheme.Token("Card"),
        BorderBrush = AppTheme.Token("Line"),
        BorderThickness = new Thickness(1),
        Margin = new Thickness(0, 0, 12, 12)
    };
    private void Draw()
    {
        if (body is null || period is null) return;
        body.Children.Clear();
        var selected = profiles.SelectedItem as Profile;
        // With no profile selected, the statistics are drawn from an empty array.
        var catches = selected is null ? [] : FishingStatistics.Shared.History(selected.Server, selected.Owner);
        // Index 1 starts at local midnight today, indexes 2 and 3 are rolling windows back from
        // now, and any other index uses MinValue, which keeps every catch.
        var cutoff = period.SelectedIndex switch
        {
            1 => new DateTimeOffset(DateTime.Today),
            2 => DateTimeOffset.Now.AddDays(-7),
            3 => DateTimeOffset.Now.AddDays(-30),
            _ => DateTimeOffset.MinValue
        };
        catches = [.. catches.Where(x => x.At >= cutoff)];
        var totals = FishingStatistics.Totals(catches);
        var cards = new WrapPanel();
        // The record card shows a dash when there are no catches, because Max throws on an empty
        // sequence. The species card compares the number of totals with a fixed 21.
        foreach (var (title, value) in new[]
        {
            ("Поймано", $"{catches.Length:N0} рыб"),
            ("Общий вес", $"{catches.Sum(x => x.Weight):N1} кг"),
            ("Рекорд", catches.Length == 0 ? "—" : $"{catches.Max(x => x.Weight):0.###} кг"),
            ("Виды", $"{totals.Length} / 21")
        })
        {
            var inner = new StackPanel { MinWidth = 135 };
            inner.Children.Add(new TextBlock { Text = title, Foreground = AppTheme.Token("Muted"), FontSize = 11 });
            inner.Children.Add(Text(value, 23, true));
            cards.Children.Add(Card(inner));
        }
        body.Children.Add(cards);
        if (!collection && catches.Length > 0)
        {
            // Safe to non-null assert because the branch requires at least one catch.
            var record = catches.MaxBy(x => x.Weight)!;
            body.Children.Add(new TextBlock { Text = $"Самая крупная: {record.Species} · {record.Weight:0.###} кг · {record.At.ToLocalTime():dd.MM.yyyy HH:mm}", Foreground = AppTheme.Token("Accent"), Margin = new Thickness(0, 0, 0, 18), TextWrapping = TextWrapping.Wrap });
        }

        if (!collection)
        {
            var cardsPanel = new StackPanel();
            cardsPanel.Children.Add(Text("Какая рыба попадается чаще", 19, true));
            // DefaultIfEmpty(1) keeps Max from throwing when totals is empty. For example, counts
            // 12 and 5 fill the bars to 12/12 and 5/12.
            var maximum = totals.Select(x => x.Count).DefaultIfEmpty(1).Max();
            // Only the eight most frequent species are shown.
            foreach (var row in totals.OrderByDescending(x => x.Count).Take(8))
            {
                var grid = new Grid { Margin = new Thickness(0, 14, 0, 0) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(75) });
                grid.Children.Add(FishIcons.Image(row.Species, 58));
                var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                inner.Children.Add(Text(row.Species, 13, true));
                inner.Children.Add(new ProgressBar { Minimum = 0, Maximum = maximum, Value = row.Count, Height = 4, Foreground = AppTheme.Token("Accent"), Background = AppTheme.Token("Line"), BorderThickness = new Thickness(0), Margin = new Thickness(0, 8, 12, 0) });
                Grid.SetColumn(inner, 1);
                grid.Children.Add(inner);
                var count = Text($"{row.Count:N0} шт.", 13, true);
                count.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(count, 2);
                grid.Children.Add(count);
                cardsPanel.Children.Add(grid);
            }
            body.Children.Add(Card(cardsPanel));

            body.Children.Add(Text("Лента улова", 19, true));
            // Takes the first 40 catches in the order History returned them, since no sorting
            // happens here.
            foreach (var row in catches.Take(40))
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.Children.Add(FishIcons.Image(row.Species, 68));
                var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                inner.Children.Add(Text(row.Species, 14, true));
                inner.Children.Add(new System.Windows.Controls.TextBlock { Text = row.At.ToLocalTime().ToString("dd MMMM · HH:mm:ss"), FontSize = 11, Foreground = AppTheme.Token("Muted"), Margin = new Thickness(0, 4, 0, 0) });
                Grid.SetColumn(inner, 1);
                grid.Children.Add(inner);
                var weight = Text($"{row.Weight:0.###} кг", 19, true);
                weight.Foreground = AppTheme.Token("Accent");
                weight.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(weight, 2);
                grid.Children.Add(weight);
                body.Children.Add(Card(grid));
            }
            // The return ends dashboard mode so the atlas below is built only when collection is
            // set.
            if (catches.Length == 0) body.Children.Add(new TextBlock { Text = "Начните рыбалку — здесь появятся уловы и рекорды выбранного периода.", Foreground = AppTheme.Token("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 0) });
            return;
        }

        // In collection mode the summary cards are still drawn above this, but the largest-catch
        // line and the feed are not.
        body.Children.Add(Text("Атлас рыболова", 21, true));
        body.Children.Add(new TextBlock { Text = $"Открыто {totals.Length} из 21 вида · рекорд каждого вида сохраняется в коллекции", Foreground = AppTheme.Token("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        var catalog = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        // Walks the full FishingStatistics.Species list, so a species that is not in the filtered
        // totals still gets a card, dimmed to 35% opacity.
        foreach (var species in FishingStatistics.Species)
        {
            var total = totals.FirstOrDefault(x => x.Species == species);
            var card = new StackPanel { Width = 205 };
            var icon = FishIcons.Image(species, 195);
            icon.Opacity = total is null ? .35 : 1;
            card.Children.Add(icon);
            card.Children.Add(Text(species, 16, true));
            if (total is null) card.Children.Add(new TextBlock { Text = "Пока не поймана", Foreground = AppTheme.Token("Muted"), Margin = new Thickness(0, 8, 0, 0) });
            else
            {
                card.Children.Add(new TextBlock { Text = $"Поймано: {total.Count:N0} шт.", Foreground = AppTheme.Token("Accent"), Margin = new Thickness(0, 8, 0, 6) });
                // The average is TotalWeight divided by Count. For example, three fish weighing
                // 4.5 kg in total show 1.5 kg.
                card.Children.Add(Text($"Всего: {total.TotalWeight:N1} кг\nРекорд: {total.MaxWeight:0.###} кг\nСредний вес: {total.TotalWeight/total.Count:0.##} кг\nМинимум: {total.MinWeight:0.###} кг", 12));
            }
            catalog.Children.Add(Card(card));
        }
        body.Children.Add(catalog);
    }
}
