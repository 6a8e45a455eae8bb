using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ValviNor;

/// <summary>
/// What the off-screen check modes share: a rule that throws, a fixed-size layout drawn to a PNG at
/// 96 DPI (one pixel per unit), a dispatcher pump and a search of the element trees.
/// </summary>
internal static class UiCheck
{
    /// <summary>Throws InvalidOperationException naming the broken rule.</summary>
    internal static void Require(bool ok, string rule) { if (!ok) throw new InvalidOperationException(rule); }

    /// <summary>
    /// Lays the element out at the given size and, with a path, writes it as a PNG. Two passes, because
    /// size handlers (zoom, breakpoints) change the layout that raised them.
    /// </summary>
    internal static void Layout(FrameworkElement root, int width, int height, string? png = null)
    {
        root.Width = width; root.Height = height;
        for (int pass = 0; pass < 2; pass++)
        {
            root.Measure(new Size(width, height));
            root.Arrange(new Rect(0, 0, width, height));
            root.UpdateLayout();
            Pump();
        }
        if (png is null) return;
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(root);
        Save(bitmap, png);
    }

    internal static void Save(BitmapSource image, string png)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = File.Create(png);
        encoder.Save(stream);
    }

    /// <summary>Returns once the dispatcher reaches Background priority, so queued layout, render and Loaded work has run.</summary>
    internal static void Pump()
    {
        var frame = new DispatcherFrame();
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
        Dispatcher.PushFrame(frame);
    }

    /// <summary>Waits for a task on this thread while its continuations are pumped.</summary>
    internal static T Wait<T>(Task<T> task)
    {
        while (!task.IsCompleted) { Pump(); Thread.Sleep(5); }
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Every T under the root, through the logical tree (content of pages not laid out yet) and the
    /// visual tree (template parts).
    /// </summary>
    internal static List<T> Find<T>(DependencyObject root) where T : DependencyObject
    {
        var seen = new HashSet<DependencyObject>();
        var found = new List<T>();
        void Walk(DependencyObject node)
        {
            if (!seen.Add(node)) return;
            if (node is T typed) found.Add(typed);
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) Walk(child);
            if (node is Visual)
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) Walk(VisualTreeHelper.GetChild(node, i));
        }
        Walk(root);
        return found;
    }

    internal static List<TextBlock> Texts(DependencyObject root, string text) => Find<TextBlock>(root).Where(block => block.Text == text).ToList();

    /// <summary>The element and all its parents are Visible (IsVisible stays false without a window).</summary>
    internal static bool Shown(DependencyObject element)
    {
        for (var node = element; node is not null; node = (node is Visual ? VisualTreeHelper.GetParent(node) : null) ?? LogicalTreeHelper.GetParent(node))
            if (node is UIElement { Visibility: not Visibility.Visible }) return false;
        return true;
    }

    internal static Color ColorOf(Brush brush) => ((SolidColorBrush)brush).Color;
}
