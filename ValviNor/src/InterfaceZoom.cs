/*
 * Scales a content element by a saved user factor multiplied by a density factor that
 * AccountWindow.InterfaceScale derives from the viewport's size. Ctrl+wheel steps the factor by
 * 0.1 and Ctrl+0 resets it to 1. Both handlers are registered with handledEventsToo, so they still
 * fire when a child has already handled the event. Every change is normalized, applied to the one
 * shared ScaleTransform, and written as JSON when a path was supplied.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ValviNor;

/// <summary>
/// Масштаб интерфейса по Ctrl+колесо мыши (сброс по Ctrl+0) с сохранением выбранного значения.
/// </summary>
internal sealed class InterfaceZoom
{
    private readonly FrameworkElement viewport;
    private readonly string? path;
    private readonly ScaleTransform transform = new ScaleTransform(1, 1);

    internal double Value { get; private set; } = 1;

    internal InterfaceZoom(FrameworkElement viewport, FrameworkElement content, string? path)
    {
        this.viewport = viewport;
        this.path = path;
        // As a LayoutTransform the scale changes the measured size, so layout and scrolling follow
        // the zoom.
        content.LayoutTransform = transform;
        if (path is not null) Value = Load(path);
        viewport.SizeChanged += (_, _) => Apply();
        viewport.AddHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler((_, e) =>
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 || e.Delta == 0) return;
            Change(e.Delta);
            e.Handled = true;
        }), true);
        viewport.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler((_, e) =>
        {
            bool reset = (Keyboard.Modifiers & ModifierKeys.Control) != 0
                && e.Key is System.Windows.Input.Key.D0 or System.Windows.Input.Key.NumPad0;
            if (!reset) return;
            Set(1);
            e.Handled = true;
        }), true);
        Apply();
    }

    private static double Normalize(double value)
    {
        if (!double.IsFinite(value)) return 1;
        // Rounds to two decimals, then clamps to 0.5–2. For example, 1.9 + 0.1 gives 2.0, and one
        // more step gives 2.1, which clamps back to 2, so Set returns without saving. NaN and
        // infinity become 1.
        return Math.Clamp(Math.Round(value, 2), 0.5, 2);
    }

    /// <summary>
    /// Only the sign of the delta counts, so each wheel event moves the factor by exactly 0.1.
    /// </summary>
    internal void Change(int wheelDelta) => Set(Value + Math.Sign(wheelDelta) * .1);

    internal void Set(double value)
    {
        double normalized = Normalize(value);
        if (normalized == Value) return;
        Value = normalized;
        Apply();
        if (path is not null) Save(path, Value);
    }

    internal static double Load(string path)
    {
        // A missing, unreadable or malformed file yields the default factor of 1.
        try { return Normalize(JsonSerializer.Deserialize<double>(File.ReadAllText(path))); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return 1; }
    }

    internal static void Save(string path, double value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writes to a side file and then moves it over the target, so an interrupted write
            // leaves the previous value intact. IO failures are ignored.
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(value));
            File.Move(temp, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void Apply()
    {
        // Before the first layout the actual size is 0, so density 1 is used until SizeChanged
        // calls Apply again.
        double density = viewport.ActualWidth > 0 && viewport.ActualHeight > 0
            ? AccountWindow.InterfaceScale(viewport.ActualWidth, viewport.ActualHeight)
            : 1;
        transform.ScaleX = transform.ScaleY = density * Value;
    }
}
