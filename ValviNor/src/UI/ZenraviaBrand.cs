/*
 * Builds a horizontal logo from a bitmap read out of an embedded assembly resource and a bold text
 * label. Both are scaled together inside the Viewbox and capped at 44 units high.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValviNor.UI;

/// <summary>Официальный значок и имя Zenravia из ресурсов экзешника.</summary>
public sealed class ZenraviaBrand : Viewbox
{
    public ZenraviaBrand()
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        // If the resource is absent the stream is null, and loading the image throws at EndInit.
        using var stream = typeof(ZenraviaBrand).Assembly.GetManifestResourceStream("Zenravia.Brand.Symbol")!;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, which is needed because the using
        // declaration disposes the stream when the constructor returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap read-only, so it can be shared across threads.
        image.Freeze();
        stack.Children.Add(new Image
        {
            Source = image,
            Width = 42,
            Height = 42,
            Margin = new(0, 0, 9, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        stack.Children.Add(new TextBlock
        {
            Text = "zenravia",
            Foreground = new SolidColorBrush(Color.FromRgb(0xF1, 0xF3, 0xF9)),
            FontFamily = new("Inter, Segoe UI"),
            FontWeight = FontWeights.Bold,
            FontSize = 30,
            VerticalAlignment = VerticalAlignment.Center,
        });
        Child = stack;
        // Uniform stretch keeps the 42-unit image and size-30 text in proportion, so under the
        // 44-unit cap the whole brand shrinks rather than clipping.
        Stretch = Stretch.Uniform;
        MaxHeight = 44;
    }
}
