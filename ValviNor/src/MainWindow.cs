/*
 * Two benchmarks time how fast the launcher pages render. Each builds a MainWindow, seeds it with
 * 500 generated statistics runs and moves its shell into an AccountView in preview and developer
 * mode. Each then samples pages 1, 7 and 8 and writes the median and 95th-percentile milliseconds
 * as JSON to the output path. LauncherPerformanceLive times real frames through
 * CompositionTarget.Rendering in a shown window, while LauncherPerformanceCheck renders off-screen
 * into a bitmap in a plain loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using ValviNor.UI;
namespace ValviNor;

public sealed partial class MainWindow : Form
{
    /// <summary>
    /// Stores the stage name with the milliseconds elapsed on startupClock, so later steps show how
    /// long startup took up to each point.
    /// </summary>
    private void StartupStep(string stage) => StartupTimings.Add((stage, startupClock.Elapsed.TotalMilliseconds));
    /// <summary>
    /// Counts from the local pinSounds and the shared CefBridgeRuntime are added together, so these
    /// totals cover both sources.
    /// </summary>
    private long PinErrors => pinSounds.Errors + CefBridgeRuntime.Shared.PinErrors;
    private long PinSuccesses => pinSounds.Successes + CefBridgeRuntime.Shared.PinSuccesses;

    internal static void LauncherPerformanceLive(string output)
    {
        using MainWindow window = new(new(), false, true);
        // Reading Handle makes the window create its handle before DetachForLauncher takes its
        // shell.
        _ = window.Handle;
        var now = DateTimeOffset.Now;
        // There are 20 runs per day and each lasts four minutes; for example i = 45 ends two days
        // back, because -45 / 20 is -2 in integer division. The game cycles through the first five
        // StatisticGames entries.
        window.statisticsPreview = [.. Enumerable.Range(0, 500).Select(i => new RunStatistics.Run
        {
            Game = StatisticGames[i % 5], Started = now.AddDays(-i / 20).AddMinutes(-4), Finished = now.AddDays(-i / 20), Candy = 450, Experience = 100 })];
        var view = new AccountView();
        view.SetAccess(preview: true);
        var shell = window.DetachForLauncher();
        view.SetModuleContent(shell, developer: true);
        using var preview = new Form { Text = "Zenravia · Rendering benchmark", ClientSize = new(1366, 900),
            StartPosition = FormStartPosition.CenterScreen };
        preview.Controls.Add(new System.Windows.Forms.Integration.ElementHost { Dock = DockStyle.Fill, Child = view });
        // Each of the three pages gets an isolated 50-frame sample and nothing is
        // clicked or interpolated: this measures literal frames.
        int[] pages = [1, 7, 8];
        int pageIndex = 0, frame = 0;
        long previous = 0;
        List<double> times = [];
        List<object> results = [];
        var clock = Stopwatch.StartNew();
        // The handler is declared first so the lambda can refer to itself and unsubscribe after
        // the last page.
        EventHandler render = null!;
        render = (_, _) =>
        {
            long current = Stopwatch.GetTimestamp();
            // Frames 0 to 8 of each page are warm-up and are not kept, so 41 intervals remain. The
            // median is index 20 and the p95 is index (int)(38.95) - 1 = 37.
            if (previous != 0 && frame > 8) times.Add(Stopwatch.GetElapsedTime(previous, current).TotalMilliseconds);
            previous = current;
            ((ScrollViewer)((StackPanel?)shell.FindName("PageContentRoot"))!.Parent!).ScrollToVerticalOffset((frame % 16) * 64);
            view.InvalidateVisual();
            if (++frame < 50) return;
            times.Sort();
            results.Add(new { page = pages[pageIndex], medianMs = times[times.Count / 2], p95Ms = times[(int)(times.Count * .95) - 1] });
            frame = 0; previous = 0; times.Clear();
            // The counters are reset before the next page is selected, so no interval spans a page
            // switch.
            if (++pageIndex < pages.Length) { shell.SelectPage(pages[pageIndex]); return; }
            CompositionTarget.Rendering -= render;
            // Shifting Tier right by 16 gives the WPF rendering tier number.
            File.WriteAllText(output, JsonSerializer.Serialize(new { mode = RenderOptions.ProcessRenderMode.ToString(), tier = RenderCapability.Tier >> 16, elapsedMs = clock.Elapsed.TotalMilliseconds, pages = results }));
            preview.Close();
        };
        preview.Shown += (_, _) => { shell.SelectPage(pages[0]); CompositionTarget.Rendering += render; };
        // This also removes the handler if the form is closed before all pages finish.
        preview.FormClosed += (_, _) => CompositionTarget.Rendering -= render;
        System.Windows.Forms.Application.Run(preview);
        window.Close();
    }

    internal static void LauncherPerformanceCheck(string output)
    {
        using MainWindow window = new(new(), false, true);
        _ = window.Handle;
        var now = DateTimeOffset.Now;
        window.statisticsPreview = [.. Enumerable.Range(0, 500).Select(i => new RunStatistics.Run
        {
            Game = StatisticGames[i % StatisticGames.Length],
            Started = now.AddDays(-i / 20).AddMinutes(-4), Finished = now.AddDays(-i / 20), Candy = 450, Experience = 100 })];
        // The view has a fixed size because it is never hosted, so its layout matches the 1366 by
        // 900 bitmap.
        var view = new AccountView { Width = 1366, Height = 900 };
        view.SetAccess(preview: true);
        var shell = window.DetachForLauncher();
        view.SetModuleContent(shell, developer: true);
        List<object> results = [];
        foreach (var page in new[] { 1, 7, 8 })
        {
            shell.SelectPage(page);
            // Let the layout settle before sampling the visible surface.
            view.UpdateLayout(); shell.UpdateLayout();
            var scroller = (ScrollViewer)((StackPanel?)shell.FindName("PageContentRoot"))!.Parent!;
            var target = new System.Windows.Media.Imaging.RenderTargetBitmap(1366, 900, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            List<double> samples = [];
            // There are 24 timed renders and the first 4 are warm-up, leaving 20 samples. The
            // median is index 10 and the p95 is index 18.
            for (int i = 0; i < 24; i++)
            {
                var stopwatch = Stopwatch.StartNew();
                scroller.ScrollToVerticalOffset((i % 12) * 64);
                view.UpdateLayout(); shell.UpdateLayout();
                // Each sample times the scroll, the layout pass and a full render of the view.
                target.Clear(); target.Render(view);
                if (i >= 4) samples.Add(stopwatch.Elapsed.TotalMilliseconds);
            }
            samples.Sort();
            results.Add(new { page, medianMs = samples[samples.Count / 2],
                p95Ms = samples[(int)(samples.Count * .95) - 1] });
        }
        // Only the page results array is written here, without the render mode and tier that the
        // live variant records.
        File.WriteAllText(output, JsonSerializer.Serialize(results));
        window.Close();
    }
}
