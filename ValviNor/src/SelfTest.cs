/*
 * Times ten polls of the game reader after one untimed poll, then writes the mean scan time, bytes
 * allocated per scan and object counts to a text file beside the executable; also offers a
 * throw-on-false check and two GameFrame builders for tests.
 */
using System.Diagnostics;
using System.IO;
using System.Numerics;

namespace ValviNor;

internal static class SelfTest
{
    public static void BenchmarkReader()
    {
        var settings = Settings.Load();
        using var reader = new GameReader();
        // This first poll runs before the stopwatch starts, so one-time setup cost stays out of
        // the mean.
        reader.Poll(settings);
        var stopwatch = Stopwatch.StartNew();
        // Only this thread's allocations are counted, so work on other threads is excluded.
        var allocations = GC.GetAllocatedBytesForCurrentThread();
        GameFrame? frame = null;
        for (var i = 0; i < 10; i++)
            frame = reader.Poll(settings);
        allocations = GC.GetAllocatedBytesForCurrentThread() - allocations;
        var path = Path.Combine(AppContext.BaseDirectory, "reader-benchmark.txt");
        // Object counts come from the last of the ten frames; the loop always runs, so frame is
        // set here.
        File.WriteAllText(path, $"Mean scan: {stopwatch.Elapsed.TotalMilliseconds / 10:F2} ms; " +
            $"allocated/scan: {allocations / 10:N0} bytes; matches: {frame!.Objects.Length}; " +
            $"wells: {frame.Objects.Count(static x => x.Id == 10287)}; {frame.Status}; " +
            $"well symbols: {(frame.WellSymbols is { } symbols ? Convert.ToHexString(symbols.Codes) : "not found")}");
    }

    internal static void Expect(bool valid, string message)
    {
        if (!valid) throw new Exception(message);
    }

    internal static GameFrame Frame(Vector3 p) => new(1, [], null, "", null, null, null, null, null, p, null, null, null, null, 0, 0, false, 0, false, false, false, false, false, false, false, 0, 0);

    /// <summary>
    /// Unlike Frame, the position is fixed at WellBoundary.Center, and the caller supplies the
    /// objects and the held value.
    /// </summary>
    internal static GameFrame FrameWith(int? held, params GameObject[] objects) =>
        new(0, objects, null, "", null, null, null, held, null, WellBoundary.Center, null, null, null, null, 0, 0, false, 0, false, false, false, false, false, false, false, 0, 0);
}
