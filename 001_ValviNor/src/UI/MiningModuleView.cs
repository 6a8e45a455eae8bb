using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace ValviNor.UI;

/// <summary>
/// The mining page: tab 0 shows what the quarry telemetry reads, tab 1 the ore marker switch,
/// stored like the quest markers under "mining:ore" in QuestMarkerModes (on unless switched off).
/// </summary>
internal sealed class MiningModuleView : Grid
{
    internal MiningModuleView(Settings settings, Action save, int tab)
    {
        Resources.MergedDictionaries.Add(new() { Source = new("/Zenravia.Next.Client;component/UI/Theme.xaml", UriKind.Relative) });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new());
        var telemetry = MiningTelemetry.Shared;
        var status = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = AppTheme.Token("Text") };
        var quarry = new Border { Style = (Style)FindResource("Panel"), Child = status };
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        void Refresh() => status.Text = $"Руды рядом: {telemetry.Ores.Length}\n{telemetry.SpawnCaption}";
        timer.Tick += (_, _) => Refresh();
        Loaded += (_, _) => { Refresh(); timer.Start(); };
        Unloaded += (_, _) => timer.Stop();
        Refresh();
        var toggle = new ToggleButton { IsChecked = !settings.QuestMarkerModes.TryGetValue("mining:ore", out var mode) || mode != 0, VerticalAlignment = VerticalAlignment.Center };
        toggle.SetResourceReference(StyleProperty, "FunctionSwitch");
        toggle.Checked += (_, _) => { settings.QuestMarkerModes["mining:ore"] = 1; save(); };
        toggle.Unchecked += (_, _) => { settings.QuestMarkerModes["mining:ore"] = 0; save(); };
        var row = new DockPanel();
        DockPanel.SetDock(toggle, Dock.Right);
        row.Children.Add(toggle);
        row.Children.Add(new TextBlock { Text = "Метки руды в оверлее: расстояние, прочность и новые появления.", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 16, 0) });
        UIElement[] pages = [quarry, new Border { Style = (Style)FindResource("Panel"), Child = row }];
        var host = new ContentControl { Margin = new(28, 0, 28, 20) };
        var header = new StackPanel { Margin = new(28, 28, 28, 12) };
        header.Children.Add(QuickMapIcons.Heading("mining", "Шахта"));
        var tabs = new WrapPanel { Margin = new(0, 16, 0, 0) };
        foreach (var text in new[] { "Карьер", "Функции" })
        {
            var index = tabs.Children.Count;
            var button = new Button { Content = text, Margin = new(0, 0, 8, 8), Padding = new(12, 6, 12, 6) };
            button.Click += (_, _) => Select(index);
            tabs.Children.Add(button);
        }
        header.Children.Add(tabs);
        Children.Add(header);
        SetRow(host, 1);
        Children.Add(host);
        void Select(int index)
        {
            host.Content = pages[index];
            for (var i = 0; i < tabs.Children.Count; i++)
            {
                ((Button)tabs.Children[i]).Background = AppTheme.Token(i == index ? "Active" : "Surface");
                ((Button)tabs.Children[i]).Foreground = AppTheme.Token(i == index ? "Accent" : "Text");
            }
        }
        Select(tab);
    }
}
