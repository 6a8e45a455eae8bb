/*
 * Shows a modal WPF message box for license problems, built entirely in code. It is a borderless
 * window with custom chrome, a title bar with a close button, a header with a warning badge and
 * the title, the message in a themed panel, and one confirm button. Styles come from a merged
 * theme dictionary. Keyboard interop is enabled so the dialog can run inside a WinForms
 * application. The call blocks until the user closes the window by the close button, the confirm
 * button, Enter or Escape.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Forms.Integration;
using WpfApplication = System.Windows.Application;

namespace ValviNor;

internal static class LicenseNotice
{
    internal static void Show(string message, string title = "Лицензия недоступна")
    {
        // Width is 540 but shrinks on narrow screens. A work area 500 wide gives 476. Height
        // follows the content, capped at the work-area height minus 40.
        var window = new System.Windows.Window
        {
            Icon = AppIcon.Wpf(),
            Title = "zenravia — Лицензия",
            Width = Math.Min(540, SystemParameters.WorkArea.Width - 24),
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            Background = Brush("#101420"),
            Foreground = Brush("#F1F3F9"),
            FontFamily = new System.Windows.Media.FontFamily("Inter, Segoe UI"),
            FontSize = 13,
            ShowInTaskbar = true,
            UseLayoutRounding = true,
            MaxHeight = SystemParameters.WorkArea.Height - 40
        };
        // The theme must be merged before the `FindResource` calls for "Panel" and "PrimaryButton"
        // below. WPF's `FindResource` throws when a key cannot be found.
        window.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/Zenravia.Next.Client;component/UI/Theme.xaml", UriKind.Relative)
        });
        // With `WindowStyle.None`, this chrome supplies a 42-pixel draggable caption, rounded
        // corners, and no resize border.
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = 42,
            ResizeBorderThickness = new Thickness(0),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(12),
            UseAeroCaptionButtons = false
        });
        // The border repaints the background with a 1-pixel outline, using the same 12-pixel
        // radius as the chrome so the corners match.
        var border = new Border
        {
            Background = Brush("#101420"),
            BorderBrush = Brush("#292E3F"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12)
        };
        var root = new StackPanel();
        border.Child = root;
        window.Content = border;
        // The first (star) column holds the label. The `Auto` column sizes itself to the close
        // button.
        var titleBar = new Grid { Height = 44, Margin = new Thickness(20, 0, 8, 0) };
        titleBar.ColumnDefinitions.Add(new ColumnDefinition());
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleBar.Children.Add(new TextBlock
        {
            Text = "ZENRAVIA / ЛИЦЕНЗИЯ",
            FontSize = 10,
            Foreground = Brush("#9299AD"),
            VerticalAlignment = VerticalAlignment.Center
        });
        var close = new System.Windows.Controls.Button { Content = "×", Width = 34, Height = 30, FontSize = 20, Padding = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent, BorderBrush = System.Windows.Media.Brushes.Transparent };
        close.Click += (_, _) => window.Close();
        // The button sits inside the caption area. Without this, clicks would start a window drag
        // instead of reaching the button.
        WindowChrome.SetIsHitTestVisibleInChrome(close, true);
        Grid.SetColumn(close, 1);
        titleBar.Children.Add(close);
        root.Children.Add(titleBar);
        // A 1-pixel rule separates the title bar from the body.
        root.Children.Add(new Border { Height = 1, Background = Brush("#292E3F") });
        var body = new StackPanel { Margin = new Thickness(28, 26, 28, 26) };
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var accent = new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(11),
            Background = Brush("#30232B"),
            BorderBrush = Brush("#65404B"),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 15, 0),
            Child = new TextBlock
            {
                Text = "!",
                Foreground = Brush("#F2A3A3"),
                FontSize = 24,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        header.Children.Add(accent);
        // `MaxWidth` wraps long titles so they fit beside the 42-pixel badge and its 15-pixel
        // margin within the 540-pixel window.
        header.Children.Add(new TextBlock { Text = title, FontSize = 22, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 385, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(header);
        // The cast assumes the theme's "Panel" resource is a `Style`.
        var panel = new Border { Style = (Style)window.FindResource("Panel"), Margin = new Thickness(0, 22, 0, 0), Padding = new Thickness(20) };
        panel.Child = new TextBlock { Text = message, FontSize = 13, Foreground = Brush("#C9D0E0"), LineHeight = 22, TextWrapping = TextWrapping.Wrap };
        body.Children.Add(panel);
        // Setting both `IsDefault` and `IsCancel` makes Enter and Escape activate this button.
        var ok = new System.Windows.Controls.Button
        {
            Content = "Понятно",
            Style = (Style)window.FindResource("PrimaryButton"),
            Background = Brush("#15964A"),
            BorderBrush = Brush("#15964A"),
            Foreground = System.Windows.Media.Brushes.White,
            MinWidth = 128,
            Height = 42,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0),
            IsDefault = true,
            IsCancel = true
        };
        ok.Click += (_, _) => window.Close();
        body.Children.Add(ok);
        root.Children.Add(body);
        // `PreviewKeyDown` tunnels from the window before any child sees the key, so Escape closes
        // the dialog whatever has focus. Marking it handled stops further processing.
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                window.Close();
            }
        };
        // Lets keyboard messages reach this WPF window when it is opened from a WinForms message
        // loop.
        ElementHost.EnableModelessKeyboardInterop(window);
        window.ShowDialog();
    }

    /// <summary>
    /// Parses strings such as "#101420" into a new brush on every call. A malformed string makes
    /// the converter throw.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Brush(string hex) =>
        new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
}
