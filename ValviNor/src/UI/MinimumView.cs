/*
 * Builds a reduced settings view by embedding a HarvestShell and trimming its navigation to the
 * pages tagged 0 and 1. It then adds a phone-book page and a page tagged 13 that is labelled as
 * streamer mode. The given cards are split so the first goes onto page 1 and the rest onto page
 * 13, after which BasicOverview adds its content and the shell is shown. The owner then switches
 * pages and updates the licence state through OpenPage and UpdateAccess. BasicModuleArtwork loads
 * two embedded images once and hands out new Image elements over them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;

namespace ValviNor.UI;

internal sealed class BasicMinimumView : Grid
{
    private readonly HarvestShell shell = new();
    internal ListBox Navigation => (ListBox)shell.FindName("Navigation");
    internal StackPanel SettingsContent => shell.PageContent;

    internal BasicMinimumView(IEnumerable<UIElement> cards)
    {
        shell.SetEmbedded();
        foreach (ListBoxItem item in Navigation.Items.Cast<ListBoxItem>()
            .Where(item => (int)item.Tag is not (0 or 1)).ToArray())
            Navigation.Items.Remove(item);
        shell.AddPhoneBookPage();
        // Inserting at index 2 needs at least two items already in the list.
        Navigation.Items.Insert(2, new ListBoxItem { Tag = 13, Content = new TextBlock { Text = "◈  Режим стримера", FontSize = 12 } });
        var brandIcon = (Image)shell.FindName("BrandIcon");
        brandIcon.Source = BrandArtwork.Source;
        brandIcon.Width = 40;
        brandIcon.HorizontalAlignment = HorizontalAlignment.Left;
        brandIcon.SetValue(AutomationProperties.NameProperty, "База");
        if (brandIcon.Parent is Grid heading)
        {
            heading.Children.Clear();
            heading.Children.Add(QuickMapIcons.Heading("basic", "База"));
        }
        shell.SelectPage(1);
        int cardIndex = 0;
        // SelectPage runs before each Add, so PageContent belongs to the page just selected: the
        // first card lands on page 1 and all others on page 13.
        foreach (UIElement card in cards) { if (card is FrameworkElement element) element.VerticalAlignment = VerticalAlignment.Top; shell.SelectPage(cardIndex++ == 0 ? 1 : 13); shell.PageContent.Children.Add(card); }
        BasicOverview.Build(shell);
        Children.Add(shell);
    }
    internal void OpenPage(int page) => shell.SelectPage(page);
    internal void UpdateAccess(bool access, string description) => shell.UpdateLicense(access, description);
}

internal static class BasicModuleArtwork
{
    private static ImageSource Load(string name)
    {
        using var stream = typeof(BasicModuleArtwork).Assembly.GetManifestResourceStream("Zenravia.Module.Basic." + name)!;
        var source = new BitmapImage();
        source.BeginInit(); source.CacheOption = BitmapCacheOption.OnLoad; source.StreamSource = stream; source.EndInit();
        source.Freeze(); return source;
    }
    /// <summary>
    /// Both images load when the class is first initialized and are frozen, so every Image created
    /// below shares the same two sources.
    /// </summary>
    private static readonly ImageSource icon = Load("Icon");
    private static readonly ImageSource title = Load("Title");
    internal static FrameworkElement Icon() => new Image { Source = icon, Width = 40, Height = 40, Stretch = Stretch.Uniform };
    internal static FrameworkElement Heading() => new Image { Source = title, Width = 185, Height = 70, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center };
}
