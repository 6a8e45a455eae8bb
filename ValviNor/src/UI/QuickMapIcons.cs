/*
 * Supplies icons, a "in development" badge and icon-plus-title headings for quick-map modules, all
 * keyed by a module name string. Source maps names to embedded image names and caches the results.
 * Image and Heading build their elements on top of Source, and Heading adds the badge for a fixed
 * set of modules.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zenravia;

namespace ValviNor.UI;

internal static class QuickMapIcons
{
    /// <summary>
    /// Cache keyed by module name; a null load result is stored too, so a failed name is not
    /// retried.
    /// </summary>
    static readonly Dictionary<string, ImageSource?> images = new();

    internal static ImageSource? Source(string module)
    {
        // The harvest icon comes from a different resource and skips the cache, so it is loaded on
        // every call.
        if (module == "harvest") return AccountView.LoadImage("Zenravia.Harvest.corns", 128);
        if (!images.TryGetValue(module, out var source))
            images[module] = source = AccountView.LoadImage("Zenravia.QuickMap." +
                (module == "session" ? "session-reconnect-v1" : module), 128);
        return source;
    }

    internal static Image Image(string module, double size = 28) => new()
    {
        Source = Source(module), Width = size, Height = size, Stretch = Stretch.Uniform,
        RenderTransformOrigin = new(.5, .5),
        RenderTransform = module == "session" ? new ScaleTransform(1.5, 1.5) : Transform.Identity
    };

    internal static Border DevelopmentBadge() => new()
    {
        Child = new TextBlock
        {
            Text = "В разработке", FontSize = 9, FontWeight = FontWeights.SemiBold,
            Foreground = AppTheme.Brush("#FF777F"), TextWrapping = TextWrapping.NoWrap
        },
        CornerRadius = new(3), Padding = new(7, 2, 7, 2),
        Background = AppTheme.Brush("#35FF777F"), BorderBrush = AppTheme.Brush("#FF969D"),
        BorderThickness = new(.5), HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new(0, 4, 0, 0)
    };

    internal static Grid Heading(string module, string name)
    {
        var grid = new Grid();
        // A fixed 46-pixel icon column, with the title in the remaining star-sized column.
        grid.ColumnDefinitions.Add(new() { Width = new(46) });
        grid.ColumnDefinitions.Add(new());
        grid.Children.Add(Image(module, 36));
        var title = new TextBlock
        {
            Text = name, FontSize = 21, FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center, Foreground = AppTheme.Token("Text")
        };
        Grid.SetColumn(title, 1);
        // For these four modules, the title and badge are stacked in column 1 in place of the bare
        // title.
        if (module is "session" or "fishing" or "harvest" or "mining")
        {
            var heading = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            heading.Children.Add(title);
            heading.Children.Add(DevelopmentBadge());
            Grid.SetColumn(heading, 1);
            grid.Children.Add(heading);
        }
        else grid.Children.Add(title);
        return grid;
    }
}
