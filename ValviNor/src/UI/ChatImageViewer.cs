/*
 * Decodes an image from bytes and shows it in a borderless, semi-transparent modal window laid
 * over the host's WinForms form or the work area, with a title bar, a scrollable image area and a
 * zoom toolbar. Zoom, Fit and the mouse handlers are closures inside Open that share its locals:
 * the current scale, the drag start point and offsets, and the dragging and moved flags. Fit first
 * runs on Loaded, once layout has sized the viewport. ShowDialog blocks until Esc, the close
 * button or a click outside the image closes the window.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Thickness = System.Windows.Thickness;
using Cursors = System.Windows.Input.Cursors;
using TextBox  = System.Windows.Controls.TextBox;
using Point    = System.Windows.Point;
using Button   = System.Windows.Controls.Button;
using Image    = System.Windows.Controls.Image;
using Brushes  = System.Windows.Media.Brushes;

namespace ValviNor.UI;

/// <summary>Screenshot viewer: wheel zoom, buttons (±, 100%, fit), drag-pan, Esc/click exits.</summary>
internal static class ChatImageViewer
{
    internal static void Open(byte[] bytes, string title, FrameworkElement host)
    {
        // With the OnLoad cache the whole stream is decoded during EndInit, so the bitmap no
        // longer needs the stream that the using disposes when Open returns.
        using var ms = new MemoryStream(bytes);
        var bitmap = new BitmapImage();
        bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.StreamSource = ms; bitmap.EndInit(); bitmap.Freeze();

        // Cover the owning WinForms form when there is one, otherwise the work area.
        var hwnd = System.Windows.PresentationSource.FromVisual(host) is System.Windows.Interop.HwndSource hs ? hs.Handle : IntPtr.Zero;
        // Yields a form when the host's window handle sits inside a WinForms control (an element
        // host's child window); otherwise the work-area layout is used.
        var form = hwnd != IntPtr.Zero ? System.Windows.Forms.Control.FromChildHandle(hwnd)?.FindForm() : null;
        var desk = SystemParameters.WorkArea;
        var pos = host.PointToScreen(new Point(0, 0));
        var dpi = VisualTreeHelper.GetDpi(host);

        // Form and PointToScreen values are device pixels, so dividing by the DPI scale gives WPF
        // units: at 150%, a form Left of 300 px becomes 200. Without a form the window runs from
        // beside the host to the work area's right edge.
        var window = new Window
        {
            Title = title, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(230, 7, 6, 12)),
            AllowsTransparency = true, ShowInTaskbar = false,
            Left = form != null ? form.Left / dpi.DpiScaleX : Math.Max(desk.Left, pos.X / dpi.DpiScaleX - 220),
            Top = form != null ? form.Top / dpi.DpiScaleY : desk.Top,
            Width = form != null ? form.Width / dpi.DpiScaleX : desk.Right - Math.Max(desk.Left, pos.X / dpi.DpiScaleX - 220), Height = form != null ? form.Height / dpi.DpiScaleY : desk.Height, Foreground = AppTheme.Token("Text")
        };
        // Making the host's window the owner keeps the viewer above it.
        if (hwnd != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(window).Owner = hwnd;
        // Rows are the auto-height title bar, the image area taking the remaining height, and the
        // auto-height toolbar.
        var root = new Grid { Background = Brushes.Transparent }; root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto }); root.RowDefinitions.Add(new RowDefinition()); root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto }); window.Content = root;

        // Title bar with close button.
        var top = new DockPanel { Margin = new Thickness(24, 16, 24, 12) };
        var close = new Button { Content = "×", FontSize = 26, Width = 40, Height = 36, Background = Brushes.Transparent, Foreground = Brushes.White, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, ToolTip = "Закрыть · Esc" };
        DockPanel.SetDock(close, Dock.Right); close.Click += (_, _) => window.Close();
        top.Children.Add(close);
        top.Children.Add(new TextBlock { Text = title, Foreground = Brushes.White, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        root.Children.Add(top);

        var scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, Margin = new Thickness(50, 10, 50, 10), Background = Brushes.Transparent };
        Grid.SetRow(scroll, 1); root.Children.Add(scroll);
        // Stretch.None shows the bitmap at its natural size, so zoom comes only from the
        // LayoutTransform set in Zoom. A LayoutTransform, unlike a RenderTransform, changes the
        // extent the ScrollViewer can scroll.
        var image = new Image { Source = bitmap, Stretch = Stretch.None, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.SizeAll };
        scroll.Content = image;

        var toolbar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 20) };
        Grid.SetRow(toolbar, 2); root.Children.Add(toolbar);
        var percent = new TextBlock { Foreground = Brushes.White, Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        // scale is the current zoom factor. dragOrigin is the press point in scroll coordinates,
        // and dragX and dragY are the scroll offsets at that moment. moved tells a drag from a
        // click.
        double scale = 1, dragX = 0, dragY = 0; Point dragOrigin = default; bool dragging = false, moved = false;

        // Keeps the content point at the viewport centre fixed. It records that point, applies the
        // new scale and scrolls so the point times ratio is centred again. For example, from 1 to
        // 1.2 a centre at x 500 becomes 600, and the offset becomes 600 minus half the viewport
        // width. The clamp keeps zoom between 5% and 800%.
        void Zoom(double next)
        {
            next = Math.Clamp(next, 0.05, 8);
            var ratio = next / scale;
            double x = scroll.HorizontalOffset + scroll.ViewportWidth / 2, y = scroll.VerticalOffset + scroll.ViewportHeight / 2;
            scale = next; image.LayoutTransform = new ScaleTransform(scale, scale); percent.Text = $"{scale:P0}";
            // Layout must be updated first so the extent reflects the new scale; otherwise the new
            // offsets would be clamped to the old extent.
            scroll.UpdateLayout(); scroll.ScrollToHorizontalOffset(x * ratio - scroll.ViewportWidth / 2);
            scroll.ScrollToVerticalOffset(y * ratio - scroll.ViewportHeight / 2);
        }
        // Takes the smaller width and height ratio with 20 units of margin, capped at 1 so small
        // images are never enlarged. For example, a 2000×1000 image in a 1020×700 viewport gives
        // min(0.5, 0.68) = 0.5. Max(1.0, …) keeps the ratio positive when the viewport is
        // zero-sized.
        void Fit() => Zoom(Math.Min(1.0, Math.Min(Math.Max(1.0, scroll.ViewportWidth - 20) / bitmap.Width, Math.Max(1.0, scroll.ViewportHeight - 20) / bitmap.Height)));
        void Button(string text, Action action)
        {
            var b = new Button { Content = text, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(3, 0, 3, 0), Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 29, 43)), Foreground = Brushes.White, BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 57, 77)), Cursor = Cursors.Hand };
            b.Click += (_, _) => action(); toolbar.Children.Add(b);
        }
        // The minus and plus steps divide and multiply by 1.2. Away from the clamp limits they
        // undo each other. The percent label sits between them.
        Button("−", () => Zoom(scale / 1.2)); toolbar.Children.Add(percent);
        Button("+", () => Zoom(scale * 1.2)); Button("100%", () => Zoom(1)); Button("Вписать", Fit);

        image.MouseLeftButtonDown += (_, e) =>
        {
            // Mouse capture keeps MouseMove arriving while the pointer is outside the image during
            // a drag.
            e.Handled = true; dragging = true;
            moved = false;
            dragOrigin = e.GetPosition(scroll); dragX = scroll.HorizontalOffset;
            dragY = scroll.VerticalOffset; image.CaptureMouse();
        };
        image.MouseMove += (_, e) =>
        {
            // Offsets are the press-time offsets minus the pointer's travel, so the content
            // follows the pointer.
            if (!dragging) return; var delta = e.GetPosition(scroll) - dragOrigin;
            // Travel beyond 4 units counts as a drag. Below that, the release is treated as a
            // click.
            if (delta.Length > 4) moved = true;
            scroll.ScrollToHorizontalOffset(dragX - delta.X);
            scroll.ScrollToVerticalOffset(dragY - delta.Y);
        };
        image.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the release handled stops it from bubbling to root, whose handler would
            // close the window.
            e.Handled = true; dragging = false; image.ReleaseMouseCapture();
            if (moved) return;
            // A click toggles the view: below 99% it jumps to 100%, otherwise it fits.
            if (scale < 0.99) Zoom(1); else Fit();
        };
        // Each wheel notch zooms by 1.15 either way. Handling the preview event keeps the
        // ScrollViewer from scrolling instead.
        scroll.PreviewMouseWheel += (_, e) => { e.Handled = true; Zoom(scale * (e.Delta > 0 ? 1.15 : 1 / 1.15)); };
        root.MouseLeftButtonUp += (_, _) => window.Close();
        window.KeyDown += (_, e) => { if (e.Key == Key.Escape) window.Close(); };
        // Viewport sizes are zero before layout, so the first Fit waits for Loaded.
        window.Loaded += (_, _) => Fit();
        window.ShowDialog();
    }

}
