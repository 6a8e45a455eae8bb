using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValviNor.UI;
using static ValviNor.UiCheck;

namespace ValviNor;

/// <summary>
/// --responsive-ui-check: the account window's content at its usual size, at its minimum and on a small
/// screen, drawn to {size}-home.png and {size}-basic.png in the folder. Throws on the first broken rule:
/// the content scales by AccountWindow.InterfaceScale, the home cards keep their width limits inside
/// the page, and the basic banner gives its artwork column up below 670 px.
/// </summary>
internal static class ResponsiveLayoutChecks
{
    internal static void Run(string output)
    {
        Directory.CreateDirectory(output);
        foreach (var (width, height) in new[] { (1260, 840), (1000, 680), (480, 640) })
        {
            string size = $"{width}x{height}";
            var view = new AccountView();
            view.SetName("Zenravia");
            var basic = new BasicMinimumView([]);
            view.SetBasicContent(basic);
            // The same stage and zoom the account window builds, without a saved zoom file.
            var stage = new Grid { Children = { view } };
            _ = new InterfaceZoom(stage, view, null);
            Layout(stage, width, height, Path.Combine(output, size + "-home.png"));
            double scale = AccountWindow.InterfaceScale(width, height);
            Require(view.LayoutTransform is ScaleTransform zoom && Math.Abs(zoom.ScaleX - scale) < 1e-6, $"{size}: the content must scale by {scale}");
            var cards = Find<ModuleCardPanel>(view).Single();
            var lefts = cards.Children.Cast<FrameworkElement>().Select(card => (Card: card, Left: card.TranslatePoint(new Point(), cards).X)).ToArray();
            bool columns = lefts.Select(item => Math.Round(item.Left)).Distinct().Count() > 1;
            foreach (var (card, left) in lefts)
                Require(card.ActualWidth <= cards.MaximumCardWidth + .5 && (!columns || card.ActualWidth >= cards.MinimumCardWidth - .5) && left + card.ActualWidth <= cards.ActualWidth + .5,
                    $"{size}: a home card leaves its width limits or the page");
            view.SelectPage("basic");
            Layout(stage, width, height, Path.Combine(output, size + "-basic.png"));
            var hero = Find<Grid>(basic).First(grid => grid.MinHeight == 190);
            Require((hero.ColumnDefinitions[0].ActualWidth == 0) == (hero.ActualWidth < 670), $"{size}: the basic banner must drop its artwork exactly below 670 px");
        }
    }
}
