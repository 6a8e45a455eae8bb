using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValviNor.UI;

/// <summary>
/// The chat's desktop notices: small topmost cards stacked up from the bottom-right corner of the
/// work area. They take no focus, close after eight seconds, and a click closes the card and opens
/// the message. At most three are shown; a fourth closes the oldest.
/// </summary>
internal static class DesktopChatNotice
{
    static readonly List<Window> shown = [];

    internal static void ShowMessage(string title, string text, Action open)
    {
        if (shown.Count >= 3) shown[0].Close();
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = title, Foreground = AppTheme.Token("Text"), FontWeight = FontWeights.SemiBold, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis });
        body.Children.Add(new TextBlock { Text = text, Foreground = AppTheme.Token("Muted"), FontSize = 12, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 54, Margin = new(0, 4, 0, 0) });
        var window = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, Topmost = true, ShowActivated = false, Width = 340, SizeToContent = SizeToContent.Height, Cursor = Cursors.Hand,
            Left = SystemParameters.WorkArea.Right - 356, Top = SystemParameters.WorkArea.Bottom,
            Content = new Border { Child = body, Background = AppTheme.Token("Card"), BorderBrush = AppTheme.Token("Line"), BorderThickness = new(1), CornerRadius = new(8), Padding = new(14, 12, 14, 12) },
        };
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        timer.Tick += (_, _) => window.Close();
        window.MouseLeftButtonUp += (_, _) => { window.Close(); open(); };
        window.Closed += (_, _) => { timer.Stop(); shown.Remove(window); Place(); };
        window.SizeChanged += (_, _) => Place();
        shown.Add(window);
        window.Show();
        timer.Start();
    }

    /// <summary>The newest card sits lowest; the others move up above it.</summary>
    static void Place()
    {
        double bottom = SystemParameters.WorkArea.Bottom - 16;
        for (int index = shown.Count - 1; index >= 0; index--)
        {
            shown[index].Top = bottom - shown[index].ActualHeight;
            bottom = shown[index].Top - 8;
        }
    }

    internal static void CloseAll()
    {
        foreach (var window in shown.ToArray()) window.Close();
    }
}
