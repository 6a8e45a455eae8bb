using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValviNor.UI;

/// <summary>Page 0 of a module shell: the module's banner, a short text and links to its pages.</summary>
internal static class ModuleHome
{
    internal static void Build(HarvestShell shell, string bannerResource, string text, (string Title, int Page)[] links)
    {
        shell.SelectPage(0);
        var hero = new Grid { MinHeight = 180 };
        hero.ColumnDefinitions.Add(new() { Width = new(300) });
        hero.ColumnDefinitions.Add(new());
        hero.Children.Add(new Image { Source = AccountView.LoadImage(bannerResource, 900), Stretch = Stretch.UniformToFill });
        var copy = new StackPanel { Margin = new(26, 22, 26, 22), VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(new TextBlock { Text = text, FontSize = 15, LineHeight = 22, TextWrapping = TextWrapping.Wrap, Foreground = AppTheme.Token("Text") });
        var row = new WrapPanel { Margin = new(0, 16, 0, 0) };
        foreach (var (title, page) in links)
        {
            var link = new Button { Content = title + "  →", Padding = new(12, 7, 12, 7), Margin = new(0, 0, 8, 8), FontSize = 12 };
            link.Click += (_, _) => shell.SelectPage(page);
            row.Children.Add(link);
        }
        copy.Children.Add(row);
        Grid.SetColumn(copy, 1);
        hero.Children.Add(copy);
        shell.PageContent.Children.Add(new Border { Child = hero, Background = AppTheme.Token("Card"), BorderBrush = AppTheme.Token("Line"), BorderThickness = new(1), CornerRadius = new(12), ClipToBounds = true });
    }
}

/// <summary>
/// Lays cards out in as many equal columns as fit at MinimumCardWidth, each at most MaximumCardWidth
/// wide, with Gap between columns and rows; every row is as tall as its tallest card.
/// </summary>
public sealed class ModuleCardPanel : Panel
{
    public double MinimumCardWidth { get; set; } = 240;
    public double MaximumCardWidth { get; set; } = 360;
    public double Gap { get; set; } = 16;

    (int Columns, double Width) Layout(double available)
    {
        if (double.IsInfinity(available)) available = MaximumCardWidth * 3 + Gap * 2;
        int columns = Math.Min(Math.Max(1, (int)((available + Gap) / (MinimumCardWidth + Gap))), Math.Max(1, InternalChildren.Count));
        return (columns, Math.Max(0, Math.Min(MaximumCardWidth, (available - Gap * (columns - 1)) / columns)));
    }

    List<double> Rows(int columns)
    {
        var rows = new List<double>();
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            if (i % columns == 0) rows.Add(0);
            rows[^1] = Math.Max(rows[^1], InternalChildren[i].DesiredSize.Height);
        }
        return rows;
    }

    protected override Size MeasureOverride(Size available)
    {
        var (columns, width) = Layout(available.Width);
        foreach (UIElement child in InternalChildren) child.Measure(new Size(width, double.PositiveInfinity));
        var rows = Rows(columns);
        return new Size(columns * width + (columns - 1) * Gap, rows.Sum() + Math.Max(0, rows.Count - 1) * Gap);
    }

    protected override Size ArrangeOverride(Size size)
    {
        var (columns, width) = Layout(size.Width);
        var rows = Rows(columns);
        double y = 0;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            if (i > 0 && i % columns == 0) y += rows[i / columns - 1] + Gap;
            InternalChildren[i].Arrange(new Rect(i % columns * (width + Gap), y, width, rows[i / columns]));
        }
        return size;
    }
}

internal static class HistoryStamp
{
    /// <summary>The server's name in its colour on a faint tint of it; the theme refresh leaves it alone.</summary>
    internal static Border ServerBadge(string server)
    {
        var tint = AppTheme.Token("Server" + server);
        tint.Opacity = .16;
        return new Border
        {
            Tag = "server-badge", CornerRadius = new(5), Padding = new(8, 3, 8, 3), Background = tint,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = server, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = AppTheme.Token("Server" + server) }
        };
    }
}

/// <summary>Fish pictures, embedded as Zenravia.Fish.{index in FishingStatistics.Species}.</summary>
internal static class FishIcons
{
    static readonly Dictionary<string, ImageSource?> images = new();

    internal static Image Image(string species, double size)
    {
        ImageSource? source;
        lock (images)
            if (!images.TryGetValue(species, out source))
                images[species] = source = AccountView.LoadImage("Zenravia.Fish." + Array.IndexOf(FishingStatistics.Species, species), 256);
        return new Image { Source = source, Width = size, Height = size, Stretch = Stretch.Uniform };
    }
}
