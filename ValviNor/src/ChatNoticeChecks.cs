using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValviNor.UI;
using static ValviNor.UiCheck;

namespace ValviNor;

/// <summary>
/// --chat-notice-check: four chat notices shown on the desktop as the chat shows them; throws on the
/// first broken rule and draws the cards to the PNG at <paramref name="path"/>. Three stay, the oldest
/// goes; they take no focus and no taskbar button; the newest sits lowest above the work area's bottom
/// with the others stacked above it; a click opens the message and closes the card. All close at the end.
/// </summary>
internal static class ChatNoticeChecks
{
    const string Title = "Новое сообщение · проверка ";

    internal static void Run(string path)
    {
        var live = new List<Window>();
        var opened = new List<int>();
        try
        {
            for (int number = 1; number <= 4; number++)
            {
                int shown = number;
                DesktopChatNotice.ShowMessage(Title + shown, $"Test_Player: сообщение {shown}", () => opened.Add(shown));
                Pump();
                var window = PresentationSource.CurrentSources.OfType<HwndSource>().Select(source => source.RootVisual).OfType<Window>().Single(w => Heading(w) == Title + shown);
                live.Add(window);
                window.Closed += (_, _) => live.Remove(window);
            }
            Pump();
            var cards = live.OrderBy(window => window.Top).ToArray();
            Require(cards.Select(Heading).SequenceEqual([Title + 2, Title + 3, Title + 4]), "Three notices at most: the oldest closes, the newest sits lowest");
            Require(cards.All(window => window.Topmost && !window.ShowActivated && !window.ShowInTaskbar), "Notices stay on top without focus or a taskbar button");
            Stacked(cards);
            var sheet = new DrawingVisual();
            double height = 0;
            using (var context = sheet.RenderOpen())
                foreach (var card in cards.Select(window => (FrameworkElement)window.Content))
                {
                    context.DrawRectangle(new VisualBrush(card), null, new Rect(0, height, card.ActualWidth, card.ActualHeight));
                    height += card.ActualHeight + 8;
                }
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(cards.Max(window => ((FrameworkElement)window.Content).ActualWidth)), (int)Math.Ceiling(height), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(sheet);
            Save(bitmap, path);

            cards[^1].RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
            Pump();
            Require(opened.SequenceEqual([4]) && live.Count == 2 && !live.Contains(cards[^1]), "A click must open the message and close its card");
            Stacked([.. live.OrderBy(window => window.Top)]);
            DesktopChatNotice.CloseAll();
            Require(live.Count == 0, "CloseAll must close every notice");
        }
        finally { DesktopChatNotice.CloseAll(); }
    }

    /// <summary>The newest card's bottom is 16 above the work area's; each older one ends at least 8 above the next.</summary>
    static void Stacked(Window[] cards)
    {
        Require(Math.Abs(cards[^1].Top + cards[^1].ActualHeight - (SystemParameters.WorkArea.Bottom - 16)) < 1, "The newest notice must sit 16 above the work area's bottom");
        for (int index = 0; index + 1 < cards.Length; index++)
            Require(cards[index].Top + cards[index].ActualHeight <= cards[index + 1].Top - 7.5, "Notices must stack without overlapping");
    }

    static string Heading(Window window) => window.Content is Border { Child: StackPanel panel } && panel.Children.Count > 0 && panel.Children[0] is TextBlock title ? title.Text : "";
}
