using System.Windows.Controls;
using System.Windows.Media;
using ValviNor.UI;
using static ValviNor.UiCheck;

namespace ValviNor;

/// <summary>
/// --theme-ui-check: one open account window switched through the dark, light and Amazing themes, drawn
/// to {theme}-account.png in the folder. Throws on the first broken rule: the open window follows the
/// switch, text written in a fixed colour is rebound to the theme's text, server badges keep their
/// server colour, text reads on its background, and an accent picked in Amazing leaves it for light.
/// Theme switches are not saved; the starting theme and accent come back at the end.
/// </summary>
internal static class ThemeUiChecks
{
    internal static void Run(string output)
    {
        Directory.CreateDirectory(output);
        var theme = AppTheme.Current;
        var (startName, startAccent) = (theme.Name, theme.Accent);
        try
        {
            theme.Set("dark", false);
            var view = new AccountView();
            view.SetName("Zenravia");
            // A page as the older pages write it, in a fixed light colour, beside a server badge.
            var fixedText = new TextBlock { Text = "Текст постоянного цвета", Foreground = new SolidColorBrush(Color.FromRgb(0xF0, 0xED, 0xF5)) };
            var badge = HistoryStamp.ServerBadge("RED");
            view.SetHudScaleContent(new StackPanel { Children = { fixedText, badge } });
            view.SelectPage("HUD scale");
            // AppTheme.Track rebinds the tree once the dispatcher runs its Loaded work.
            Pump();
            foreach (var name in new[] { "dark", "light", "amazing" })
            {
                theme.Set(name, false);
                Layout(view, 1180, 800, Path.Combine(output, name + "-account.png"));
                Require(ColorOf(view.Background) == theme["Canvas"], $"{name}: the open window kept the previous background");
                Require(ColorOf(fixedText.Foreground) == theme["Text"], $"{name}: fixed-colour text does not follow the theme");
                Require(ColorOf(((TextBlock)badge.Child).Foreground) == theme["ServerRED"], $"{name}: the server badge lost its server colour");
                Require(Contrast(theme["Text"], theme["Canvas"]) >= 4.5 && Contrast(theme["Muted"], theme["Card"]) >= 3, $"{name}: text does not read on its background");
            }
            theme.SetAccent("blue", false);
            Require(theme.Name == "light" && theme["Accent"] == AppTheme.AccentColor("blue", false), "An accent picked in Amazing must switch to the light theme");
        }
        finally
        {
            theme.SetAccent(startAccent, false);
            theme.Set(startName, false);
        }
    }

    /// <summary>WCAG contrast ratio of two opaque colours (1 to 21).</summary>
    static double Contrast(Color a, Color b)
    {
        static double Luminance(Color c)
        {
            static double Channel(byte value) { double v = value / 255d; return v <= .03928 ? v / 12.92 : Math.Pow((v + .055) / 1.055, 2.4); }
            return .2126 * Channel(c.R) + .7152 * Channel(c.G) + .0722 * Channel(c.B);
        }
        double x = Luminance(a), y = Luminance(b);
        return (Math.Max(x, y) + .05) / (Math.Min(x, y) + .05);
    }
}
