/*
 * Builds a settings panel that shows a player's connection identity, five need cards and a
 * last-update line, and rebuilds them only when something visible has changed. A one-second timer
 * calls Refresh while the panel is loaded, and Refresh compares a signature string to skip
 * unchanged ticks. Preview swaps the live PlayerNeeds snapshot for fixed values. CheckAndPreview
 * uses Preview to render PNG snapshots in both themes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zenravia;

namespace ValviNor.UI;

sealed partial class PlayerNeedsView : StackPanel
{
    readonly WrapPanel identity = new() { Margin = new(0, 0, 0, 12) };
    readonly System.Windows.Controls.Primitives.UniformGrid cards = new() { Columns = 4, Margin = new(0, 0, -12, 0) };
    readonly TextBlock update = new()
    {
        FontSize = 11,
        Foreground = AppTheme.Token("Muted"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 10, 0, 0)
    };
    readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Concatenation of theme, identity and every value's raw number, warning and timestamp from
    /// the last rebuild; an empty string forces the next Refresh to rebuild.
    /// </summary>
    string signature = "";
    /// <summary>
    /// When set, replaces the shared snapshot for good and shows placeholder identity.
    /// </summary>
    PlayerNeeds.Value[]? preview;

    /// <summary>
    /// Writes four images, dark and light, each with filled values and with all-null values, named
    /// like "light-needs-empty.png"; the finally block restores the theme that was active before,
    /// even if rendering throws.
    /// </summary>
    internal static void CheckAndPreview(string output)
    {
        Directory.CreateDirectory(output);
        var original = AppTheme.Current.Name;
        try
        {
            foreach (var theme in new[] { "dark", "light" })
                foreach (var empty in new[] { false, true })
                {
                    AppTheme.Current.Set(theme, false);
                    var host = new BasicMinimumView([]);
                    host.OpenPage(20);
                    // Single throws unless the opened page holds exactly one needs view.
                    var view = host.SettingsContent.Children.OfType<PlayerNeedsView>().Single();
                    var now = DateTimeOffset.UtcNow;
                    view.Preview(empty ? new PlayerNeeds.Value[]
                    {
                        new(null, null, null), new(null, null, null), new(null, null, null),
                        new(null, null, null), new(null, null, null)
                    } : new PlayerNeeds.Value[]
                    {
                        new(0, PlayerNeeds.Warnings[0], now), new(0, PlayerNeeds.Warnings[1], now),
                        new(39, null, now), new(32, null, now), new(76, null, now)
                    });
                    var account = new AccountView { Width = 1260, Height = 820 };
                    account.SetName("Zenravia");
                    account.SetBasicContent(host);
                    account.SelectPage("basic");
                    // The tree is never shown in a window, so measure, arrange and layout are
                    // forced by hand at the bitmap's size before rendering.
                    account.Measure(new(1260, 820));
                    account.Arrange(new(0, 0, 1260, 820));
                    account.UpdateLayout();
                    var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                        1260, 820, 96, 96, PixelFormats.Pbgra32);
                    bitmap.Render(account);
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                    using var stream = File.Create(Path.Combine(output, $"{theme}-needs{(empty ? "-empty" : "")}.png"));
                    encoder.Save(stream);
                }
        }
        finally { AppTheme.Current.Set(original, false); }
    }

    internal PlayerNeedsView()
    {
        Children.Add(new PersonalNotificationToggle("needs"));
        Children.Add(identity);
        Children.Add(cards);
        Children.Add(update);
        SizeChanged += (_, _) =>
        {
            // For example, 900 pixels gives 2 columns, 1300 gives 3, and anything under 560 gives
            // 1.
            var columns = ActualWidth >= 1280 ? 3 : ActualWidth >= 560 ? 2 : 1;
            if (cards.Columns != columns) cards.Columns = columns;
        };
        timer.Tick += (_, _) => Refresh();
        // The timer runs only while loaded and stops on unload; the constructor's own Refresh
        // fills the content before the first load.
        Loaded += (_, _) => { Refresh(); timer.Start(); };
        Unloaded += (_, _) => timer.Stop();
        Refresh();
    }

    internal void Preview(PlayerNeeds.Value[] values)
    {
        preview = values;
        // Clearing the signature makes Refresh rebuild even if the preview values match what is
        // already shown.
        signature = "";
        Refresh();
    }

    void Refresh()
    {
        // Callers must supply at least five values, because the card loop indexes 0 through 4.
        var values = preview ?? PlayerNeeds.Shared.Snapshot();
        var profile = GameAccounts.Current;
        var next = AppTheme.Current.Name + (preview == null ? $"{profile?.Server}:{profile?.Nickname}" : "preview")
            + string.Join(";", values.Select(x => $"{x.Raw}:{x.Warning}:{x.At:o}"));
        // Most timer ticks end here, since the UI is rebuilt only when theme, identity or data
        // differ.
        if (signature == next) return;
        signature = next;

        identity.Children.Clear();
        if (profile != null || preview != null)
        {
            // In preview without a profile, the fixed server "ROSE" and nickname "Test_Player"
            // fill in.
            identity.Children.Add(HistoryStamp.ServerBadge(profile?.Server ?? "ROSE"));
            identity.Children.Add(new TextBlock
            {
                Text = profile?.Nickname ?? "Test_Player",
                Foreground = AppTheme.Token("Text"), FontSize = 13, Margin = new(10, 4, 0, 0)
            });
        }
        else identity.Children.Add(new TextBlock
        {
            Text = "Персонаж не подключён",
            Foreground = AppTheme.Token("Muted"), FontSize = 13
        });

        cards.Children.Clear();
        for (var i = 0; i < 5; i++) cards.Children.Add(Card(i, values[i]));
        // Assumes every value with a Raw number also has At; with no such value, DefaultIfEmpty
        // yields the default timestamp.
        var latest = values.Where(x => x.Raw != null).Select(x => x.At!.Value).DefaultIfEmpty().Max();
        // All-null values show the inventory hint; otherwise a default timestamp clears the text,
        // and a real one is shown in local time.
        update.Text = values.All(x => x.Raw == null) ? "Точные показатели появятся после открытия инвентаря."
            : latest == default ? "" : $"Обновлено в {latest.ToLocalTime():HH:mm:ss}";
    }
}
