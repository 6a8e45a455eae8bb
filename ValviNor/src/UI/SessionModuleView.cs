/*
 * Adapts the shared HarvestShell into a three-page session module: general settings, restarts and
 * relog. The constructor prunes and extends the shell's navigation, swaps the header for the
 * session heading and fills pages by selecting each one before adding content. Shell page tags 1,
 * 19 and 21 are exposed as SelectedPage and SelectPage values 0, 1 and 2.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zenravia;

namespace ValviNor.UI;

internal sealed class SessionModuleView : Grid
{
    internal StackPanel SettingsContent => shell.PageContent;
    internal int SelectedPage { get; private set; }
    readonly HarvestShell shell = new();
    internal SessionModuleView(IEnumerable<UIElement> cards, UIElement? autoSpawn = null,
        UIElement? autoPassword = null, UIElement? autoReconnect = null, UIElement? relog = null)
    {
        shell.SetEmbedded();
        var navigation = (ListBox)shell.FindName("Navigation");
        // Keeps only items tagged 0 or 1; every Tag must be a boxed int or the cast throws.
        foreach (var item in navigation.Items.Cast<ListBoxItem>().Where(item => (int)item.Tag is < 0 or > 1).ToArray())
            navigation.Items.Remove(item);
        navigation.Items.Add(new ListBoxItem
        {
            Tag = 19,
            Content = new TextBlock { Text = "Рестарты", FontSize = 12 }
        });
        navigation.Items.Add(new ListBoxItem { Tag = 21, Content = new TextBlock { Text = "Релог", FontSize = 12 } });
        ((Grid)((ListBoxItem)navigation.Items[1]).Content).Children.OfType<TextBlock>().Single().Text =
            "Общие настройки";
        if (((Image)shell.FindName("BrandIcon")).Parent is Grid header)
        {
            header.Children.Clear();
            header.Children.Add(QuickMapIcons.Heading("session", "Сессия"));
        }
        var old = cards.ToArray();
        shell.PageSelected += index =>
        {
            // Maps shell tags to module pages: 21 to 2, 19 to 1, and otherwise tag minus one, so
            // tag 1 gives 0.
            SelectedPage = index == 21 ? 2 : index == 19 ? 1 : index - 1;
            if (index != 1) return;
            ((TextBlock)shell.FindName("PageTitle")).Text = "Общие настройки";
            ((TextBlock)shell.FindName("PageSubtitle")).Text = "Управление игровым подключением";
        };
        // The handler is attached before this first selection, so SelectedPage is already set when
        // construction ends. Cards and optional sections are added while page 1 is selected, and
        // relog while page 21 is selected.
        shell.SelectPage(1);
        foreach (var card in old) shell.PageContent.Children.Add(card);
        Add("", autoSpawn); Add("", autoReconnect); Add("", autoPassword);
        shell.SelectPage(21);
        if (relog != null) shell.PageContent.Children.Add(relog);
        // Ends on page 1, so the general settings page shows first.
        shell.SelectPage(1);
        shell.UpdateLicense(true, BuildProfile.IsDeveloper ? "Платный модуль · DEV" : "Доступ для команды");
        ModuleHome.Build(shell, "Zenravia.Module.Session.Banner",
            "ESC, анти-АФК, автоспавн и вход в игровой аккаунт.", new(string, int)[]
            {
                ("Общие настройки", 1),
                ("Рестарты", 19), ("Релог", 21)
            });
        Children.Add(shell);
    }
    internal void SelectPage(int index)
    {
        // Only 0 to 2 are accepted; they map back to tags 1, 19 and 21, the inverse of the
        // PageSelected mapping.
        if (index is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(index));
        shell.SelectPage(index == 2 ? 21 : index == 1 ? 19 : 1);
    }

    void Add(string title, UIElement? body)
    {
        // A missing section is skipped entirely, so no empty card appears.
        if (body == null) return;
        var section = new StackPanel();
        section.Children.Add(new TextBlock
        {
            Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
            Margin = new(22, 18, 22, 0)
        });
        section.Children.Add(body);
        // Each section sits in a rounded, partly transparent card with an 18-pixel gap below it.
        shell.PageContent.Children.Add(new Border
        {
            Child = section, CornerRadius = new(16), Background = new SolidColorBrush(
                Color.FromArgb(190, 29, 52, 71)), Margin = new(0, 0, 0, 18)
        });
    }
}
