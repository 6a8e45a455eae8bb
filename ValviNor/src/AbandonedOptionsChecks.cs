using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using static ValviNor.UiCheck;

namespace ValviNor;

/// <summary>
/// --abandoned-options-check: the module menu as the launcher hosts it (a demo MainWindow, nothing
/// saved); throws on the first broken rule. The «Покинутые территории» page is in the menu, the home
/// page's tile opens it, and it explains the three marker modes, «Авто» following the game rather than
/// quest progress.
/// </summary>
internal static class AbandonedOptionsChecks
{
    internal static void Run()
    {
        using var window = new MainWindow(new Settings(), false, true);
        // Reading Handle creates the window so the menu is built without showing it.
        _ = window.Handle;
        try
        {
            var shell = window.DetachForLauncher();
            Require(((ListBox)shell.FindName("Navigation")).Items.OfType<ListBoxItem>().Any(item => item.Tag is 9), "The menu must list «Покинутые территории»");
            shell.SelectPage(0);
            var tile = Find<Button>(shell.PageContent).FirstOrDefault(button => Texts(button, "Покинутые территории").Count > 0)
                ?? throw new InvalidOperationException("The home page must offer the «Покинутые территории» tile");
            tile.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Require(((TextBlock)shell.FindName("PageTitle")).Text == "Покинутые территории", "The tile must open the page");
            var texts = Find<TextBlock>(shell.PageContent).Select(block => block.Text).ToArray();
            foreach (var mode in new[] { "Скрыть", "Авто / Показать", "Всегда" })
                Require(texts.Contains(mode), $"The page must explain the marker mode «{mode}»");
            Require(texts.Contains(" — по условиям игры, ") && !texts.Any(text => text.Contains("заданий")), "«Авто» on this page must follow the game, not quest progress");
        }
        finally { window.Close(); }
    }
}
