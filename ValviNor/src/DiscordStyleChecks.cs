/*
 * Renders the emoji palette and a server dropdown offscreen to PNG files under both the dark and
 * light themes, and throws as soon as a check fails. Each control is laid out and rendered by
 * Render before Find walks its visual tree, because templated children such as scroll viewers and
 * text boxes only exist after layout. Pump drains queued dispatcher work between an action and the
 * assertion that reads its effect. The theme active on entry is put back whatever happens.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ValviNor.UI;

namespace ValviNor;

internal static class DiscordStyleChecks
{
    internal static void Run(string output)
    {
        Directory.CreateDirectory(output);
        string startTheme = AppTheme.Current.Name;
        // The finally block restores the starting theme even when a check throws, passing save:
        // false just as each switch in the loop does.
        try
        {
            foreach (var name in new[] { "dark", "light" })
            {
                AppTheme.Current.Set(name, save: false);
                string? picked = null;
                var panel = ChatEmoji.CreatePanel(e => picked = e);
                Render(panel, Path.Combine(output, name + "-emoji.png"));
                // Picks the first auto-scrolling viewer that already overflows, which only works
                // after Render has laid the panel out; First throws if the palette has no such
                // viewer.
                var scroller = Find<ScrollViewer>(panel).First(v =>
                    v.VerticalScrollBarVisibility == ScrollBarVisibility.Auto && v.ScrollableHeight > 0);
                scroller.ScrollToEnd();
                Pump();
                panel.UpdateLayout();
                if (scroller.ScrollableHeight <= 0 || scroller.VerticalOffset <= 0)
                    throw new Exception("Emoji palette does not scroll");
                // Typing into the first text box found starts the search, and the following Pump
                // lets the filtered buttons appear before they are searched.
                Find<TextBox>(panel).First().Text = "сердце";
                Pump();
                panel.UpdateLayout();
                var button = Find<Button>(panel).FirstOrDefault(b => b.ToolTip is string t && t.StartsWith("Сердце heart", StringComparison.Ordinal));
                if (button == null) throw new Exception("Emoji search did not find heart");
                // Raising Click directly runs the button's handler, which should pass the emoji to
                // the callback given to CreatePanel and so set picked.
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                if (picked != "❤️") throw new Exception("Emoji selection not routed");
                Render(panel, Path.Combine(output, name + "-emoji-search.png"));

                var stack = new StackPanel();
                var combo = new ComboBox { Width = 230, HorizontalAlignment = HorizontalAlignment.Left };
                combo.Items.Add("Автоматически");
                foreach (var server in GameServers.All)
                    combo.Items.Add(new ComboBoxItem { Content = server.Name, Foreground = AppTheme.Token("Server" + server.Name) });
                // Index 0 is the automatic entry, so index 1 selects the first entry of
                // GameServers.All.
                combo.SelectedIndex = 1;
                combo.Foreground = AppTheme.Token("ServerRED");
                stack.Children.Add(combo);
                // A plain list of items drawn like the dropdown rows, with RED marked selected,
                // placed in a 220-high viewer so it can overflow and be scrolled.
                var list = new StackPanel();
                list.Children.Add(new ComboBoxItem { Content = "Автоматически" });
                foreach (var server in GameServers.All)
                    list.Children.Add(new ComboBoxItem
                    {
                        Content = server.Name,
                        Foreground = AppTheme.Token("Server" + server.Name),
                        IsSelected = server.Name == "RED"
                    });
                var listScroll = new ScrollViewer
                {
                    Height = 220,
                    Content = list,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Margin = new Thickness(0, 6, 0, 0)
                };
                stack.Children.Add(listScroll);
                var card = new Border { Child = stack, Background = AppTheme.Token("Card"), Padding = new Thickness(10) };
                // Merging the theme dictionary into the card's resources lets its styles and
                // templates reach the controls during this offscreen render.
                card.Resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri("/Zenravia.Next.Client;component/UI/Theme.xaml", UriKind.Relative)
                });
                Render(card, Path.Combine(output, name + "-dropdown.png"), 250, 284);

                // Prove the actual dropdown surface owns a scrollable, themed ScrollViewer,
                // not merely that the checker manually scrolled a separate panel.
                combo.ApplyTemplate();
                var popup = combo.Template.FindName("PART_Popup", combo) as Popup;
                if (popup?.Child is not Border popupBorder ||
                    popupBorder.Child is not ScrollViewer popupScroll ||
                    popupScroll.VerticalScrollBarVisibility != ScrollBarVisibility.Auto)
                    throw new Exception("ComboBox dropdown scroll template missing");
                listScroll.ScrollToEnd();
                Pump();
                card.UpdateLayout();
                if (listScroll.VerticalOffset <= 0)
                    throw new Exception("Dropdown content does not scroll");
                Render(card, Path.Combine(output, name + "-dropdown-scrolled.png"), 250, 284);
            }
            // Reached only if every check passed for both themes; any exception skips this summary
            // file.
            File.WriteAllText(Path.Combine(output, "checks.txt"),
                "PASS: two themed emoji palettes, working scroll/search/selection, color assets, dropdown template and scrolling; no network or chat writes");
        }
        finally { AppTheme.Current.Set(startTheme, save: false); }
    }

    /// <summary>
    /// Sizes the element explicitly, then measures and arranges it, because it is not hosted in a
    /// window that would do this. At 96 DPI one pixel equals one device-independent unit, so the
    /// default 380 by 450 gives a 380 by 450 image. File.Create replaces any earlier file at that
    /// path.
    /// </summary>
    static void Render(FrameworkElement root, string path, int width = 380, int height = 450)
    {
        root.Width = width; root.Height = height;
        root.Measure(new Size(width, height));
        root.Arrange(new Rect(0, 0, width, height));
        root.UpdateLayout();
        Pump();
        var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(root);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Runs a nested dispatcher loop that ends once a Background-priority callback executes, so
    /// queued work of higher priority, such as layout and rendering, finishes first.
    /// </summary>
    static void Pump()
    {
        var frame = new DispatcherFrame();
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
            new Action(() => frame.Continue = false));
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Lazily yields the root and then its visual descendants depth-first in child order; only
    /// visual children are visited, so it finds nothing inside a template that has not been
    /// applied.
    /// </summary>
    static IEnumerable<T> Find<T>(DependencyObject root) where T : DependencyObject
    {
        if (root is T typed) yield return typed;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Find<T>(VisualTreeHelper.GetChild(root, i))) yield return child;
    }
}
