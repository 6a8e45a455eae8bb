using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ValviNor.UI;

/// <summary>
/// The mining page: tab 0 shows what the quarry telemetry reads, tab 1 the overlay's ore marks, which
/// follow the mining licence (no setting of their own, so settings and save have nothing to hold yet).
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
        var marks = new TextBlock { Text = "Метки руды в оверлее: расстояние, прочность и новые появления. Работают с лицензией модуля «Шахта».", TextWrapping = TextWrapping.Wrap, Foreground = AppTheme.Token("Text") };
        UIElement[] pages = [quarry, new Border { Style = (Style)FindResource("Panel"), Child = marks }];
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
