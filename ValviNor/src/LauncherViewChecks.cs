using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ValviNor.UI;
using static ValviNor.UiCheck;

namespace ValviNor;

/// <summary>
/// --launcher-ui-check: the launcher's account view built off-screen; throws on the first broken rule.
/// A free account opens only the free pages and sees each paid page's lock; support opens every paid module
/// and gets the team link, admin also management; the mini-games names land on the module page; a
/// page's content moves between pages; a failed module load offers a retry and a closed module leaves
/// a notice on its pages.
/// </summary>
internal static class LauncherViewChecks
{
    internal static void Run()
    {
        var view = new AccountView();
        view.SetName("Zenravia");
        bool Locked(string page, string title) { view.SelectPage(page); return Texts(view, "🔒  " + title).Any(Shown); }
        var paid = new[] { ("session", "Сессия"), ("mining", "Шахта"), ("fishing", "Рыбалка"), ("harvest", "Урожай"), ("module", "Мини-игры") };
        foreach (var (page, title) in paid)
            Require(Locked(page, title), $"Free account: {title} must show its lock");
        foreach (var (page, title) in new[] { ("home", "Главная"), ("chats", "Чаты"), ("basic", "База"), ("shop", "Магазин") })
            Require(!Locked(page, title), $"Free account: {title} must stay open");
        Button Link(string text) => Find<Button>(view).Single(button => Equals(button.Content, text));
        Require(Link("Команда").Visibility != Visibility.Visible && Link("Управление").Visibility != Visibility.Visible, "Free account: no team or management links");
        view.SetRole("support");
        // The mini-games page follows the licence's module access alone, whatever the role.
        Require(paid.Take(4).All(item => !Locked(item.Item1, item.Item2)) && Locked("module", "Мини-игры"), "Support: every paid module page opens, the mini-games only with the licence");
        Require(Link("Команда").Visibility == Visibility.Visible && Link("Управление").Visibility != Visibility.Visible, "Support: the team link only");
        view.SetRole("admin");
        Require(Link("Управление").Visibility == Visibility.Visible, "Admin: the management link");

        view.SetRole("user");
        view.SelectPage("abandoned");
        Require(Texts(view, "🔒  Мини-игры").Any(Shown), "«abandoned» must open the mini-games page");
        view.SelectPage("no such page");
        Require(Texts(view, "🔒  Мини-игры").Any(Shown), "An unknown page must leave the selection");

        view.SetAccess(true);
        var probe = new TextBlock { Text = "probe" };
        view.SetSessionContent(probe);
        view.SetBasicContent(probe);
        view.SelectPage("basic");
        Require(Shown(probe), "Content set on another page must move there");
        int requests = 0;
        view.ModuleRequested += () => requests++;
        view.SetModuleLoading(true);
        view.SelectPage("module");
        var retry = Find<Button>(view).Single(button => Equals(button.Content, "Повторить"));
        Require(Shown(retry), "A failed module load must offer a retry");
        retry.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Require(requests == 1, "The retry must ask for the module again");
        view.ClearModuleContent();
        view.SelectPage("basic");
        Require(Texts(view, "Модуль закрыт. Откройте раздел снова, чтобы загрузить его.").Any(Shown), "A closed module must leave its notice on its pages");
    }
}
