using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace ValviNor;

/// <summary>
/// Click-through panel over the game's client area while the player is in the quarry, beside
/// FishingOverlay: the nearest ores with their distance and durability and the spawn caption, all
/// MiningTelemetry's texts.
/// </summary>
internal sealed class MiningOverlay : IDisposable
{
    readonly Window window;
    readonly Canvas canvas = new();
    readonly Border panel;
    readonly StackPanel details = new();
    long nextTick;
    string? renderKey;
    bool disposed;

    internal MiningOverlay()
    {
        window = new Window { WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, ShowInTaskbar = false, ShowActivated = false, Topmost = true, ResizeMode = ResizeMode.NoResize, IsHitTestVisible = false, Content = canvas };
        // The same extended styles as FishingOverlay: click-through, never focused, out of Alt+Tab.
        window.SourceInitialized += (_, _) => { var handle = new WindowInteropHelper(window).Handle; SetWindowLong(handle, -20, GetWindowLong(handle, -20) | 0x80 | 0x20 | 0x08000000); };
        panel = new Border { Child = details, Width = 300, Padding = new Thickness(16), CornerRadius = new CornerRadius(20), BorderThickness = new Thickness(1),
            Background = new LinearGradientBrush(Color.FromArgb(0xF5, 0x11, 0x1C, 0x26), Color.FromArgb(0xF2, 0x0B, 0x13, 0x1D), 90), BorderBrush = Brush("#38566C7B") };
        canvas.Children.Add(panel);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int GetWindowLong(nint h, int i);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int SetWindowLong(nint h, int i, int value);
    static Brush Brush(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;
    static TextBlock Text(string text, double size, string color = "#EAF5FF") => new() { Text = text, FontSize = size, Foreground = Brush(color), FontFamily = new FontFamily("Segoe UI"), TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Meant to be called every frame; the real work runs at most every 100 ms. Shown only with the
    /// licence's mining access, the telemetry on, the player in the quarry and the game in front.
    /// </summary>
    internal void Tick(GameFrame? game, bool allowed, int scalePercent = 100)
    {
        if (disposed || Environment.TickCount64 < nextTick) return;
        nextTick = Environment.TickCount64 + 100;
        var telemetry = MiningTelemetry.Shared;
        if (!allowed || !telemetry.Enabled || scalePercent <= 0 || game?.Window is not { } handle || handle == 0 || !telemetry.InContext(game.PlayerPosition) ||
            Native.GetForegroundWindow() != handle || Native.IsIconic(handle) || !Native.GetClientRect(handle, out var rect)) { Hide(); return; }
        var point = new Native.Point();
        if (!Native.ClientToScreen(handle, ref point) || rect.Right < 100 || rect.Bottom < 100) { Hide(); return; }
        var scale = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        window.Left = point.X * scale.M11; window.Top = point.Y * scale.M22; window.Width = rect.Right * scale.M11; window.Height = rect.Bottom * scale.M22;
        // Sized as the fishing HUD: the window height over 900 within 0.75..1.25, times the overlay scale.
        var hudScale = Math.Clamp(window.Height / 900.0, .75, 1.25) * Math.Clamp(scalePercent, 0, 500) / 100.0;
        panel.LayoutTransform = new ScaleTransform(hudScale, hudScale);
        // Rebuilt only when a shown text changes.
        var key = string.Join("|", Nearest(telemetry).Select(o => $"{o.Distance:0}:{telemetry.DurabilityText(o)}")) + telemetry.SpawnCaption;
        if (key != renderKey) { Render(telemetry); renderKey = key; }
        Canvas.SetLeft(panel, Math.Max(12, window.Width - 320 * hudScale));
        Canvas.SetTop(panel, Math.Max(12, window.Height * .32));
        if (!window.IsVisible) window.Show();
    }

    static IEnumerable<GameObject> Nearest(MiningTelemetry telemetry) => telemetry.Ores.OrderBy(o => o.Distance).Take(5);

    void Render(MiningTelemetry telemetry)
    {
        details.Children.Clear();
        details.Children.Add(Text("ШАХТА", 10, "#9CB4C4"));
        details.Children.Add(Text($"Руды рядом: {telemetry.Ores.Length}", 22).With(v => { v.FontWeight = FontWeights.SemiBold; v.Margin = new Thickness(0, 5, 0, 8); }));
        foreach (var ore in Nearest(telemetry)) FishingOverlay.Row(details, $"{ore.Distance:0} м", telemetry.DurabilityText(ore), "#7DDDC6", 13);
        details.Children.Add(Text(telemetry.SpawnCaption, 11, "#91A7BD").With(v => v.Margin = new Thickness(0, 8, 0, 0)));
    }

    void Hide() { if (window.IsVisible) window.Hide(); }

    /// <summary>Renders the panel for sample ores to a PNG, offscreen; the window is never shown.</summary>
    internal static void Preview(string path)
    {
        using var overlay = new MiningOverlay();
        var telemetry = new MiningTelemetry { Enabled = true };
        var player = new Vector3(0, 0, 15);
        GameObject[] ores = [new(7234, player + new Vector3(4, 0, 0), 4, 0x1000) { ObjectGeneration = 1 }, new(7236, player + new Vector3(0, 12, 0), 12, 0x2000) { ObjectGeneration = 1 },
            new(7237, player + new Vector3(-25, 0, 0), 25, 0x3000) { ObjectGeneration = 2 }];
        telemetry.Observe(new GameFrame(1, ores, null, "", null, null, null, null, null, player, GameProcessId: 1), Environment.TickCount64);
        using (var durability = System.Text.Json.JsonDocument.Parse("""{"pid":1,"rows":[{"address":4096,"model":7234,"generation":1,"current":38,"maximum":60}]}"""))
            telemetry.ObserveDurability(durability.RootElement);
        overlay.Render(telemetry);
        if (overlay.details.Children.Count != 6) throw new InvalidOperationException("Mining HUD must list three ores");
        // As FishingOverlay.Preview: the panel leaves the canvas for a framed border measured by hand.
        var frame = new Border { Width = 380, Padding = new Thickness(40), Background = Brush("#24323F") };
        overlay.canvas.Children.Remove(overlay.panel);
        frame.Child = overlay.panel;
        frame.Measure(new Size(380, double.PositiveInfinity));
        var size = frame.DesiredSize;
        frame.Arrange(new Rect(size));
        frame.UpdateLayout();
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(380, (int)Math.Ceiling(size.Height), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(frame);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    public void Dispose() { if (disposed) return; disposed = true; window.Close(); }
}
