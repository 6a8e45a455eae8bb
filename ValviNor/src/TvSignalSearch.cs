/*
 * Narrows down where a signal source lies from staged readings taken at player positions, and
 * drives a scripted self-test of a delivery tracker. The first reading after a reset seeds a disc
 * of candidate points around WellBoundary.Center. Each accepted reading keeps only the points
 * whose distance falls in that stage's band. The survivors are merged into per-row strips for
 * drawing and flood-filled into connected areas, which yield up to two target points. Measurements
 * can be written to a JSON file, throttled by time. The self-test feeds fixed frames and sound
 * times to a TvDeliveryTracker and throws on the first unexpected completion state.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using MouseButton = System.Windows.Input.MouseButton;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using StringComparison = System.StringComparison;
using StringSplitOptions = System.StringSplitOptions;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace ValviNor;

internal sealed class TvSignalSearch(bool saveMeasurements = true)
{
    internal const int MarkerId = -300002;
    internal const int AlternateMarkerId = -300062;
    /// <summary>
    /// True only while tool 10281 is held and the id is one of the four listed values.
    /// </summary>
    internal static bool MarkerVisible(int? heldTool, int id) => heldTool == 10281 &&
                                                       (id is TvSignalSearch.AlternateMarkerId or TvSignalSearch.MarkerId or 2824 or 10287);
    /// <summary>
    /// Grid spacing in world units. Seeding steps by 2 to match it, and strips pad each cell centre
    /// by half of it.
    /// </summary>
    internal const float Cell = 2;

    /// <summary>
    /// Only shrinks as readings are accepted. It is rebuilt only when both this list and
    /// measurements are empty.
    /// </summary>
    private readonly List<System.Numerics.Vector3> candidates = [];
    private readonly List<object> measurements = [];
    private System.Numerics.Vector3? previousPosition;
    private int previousStage;
    private long lastSave;

    internal (System.Numerics.Vector3 Low, System.Numerics.Vector3 High)[] Strips { get; private set; } = [];
    internal System.Numerics.Vector3? Target { get; private set; }
    internal System.Numerics.Vector3? AlternateTarget { get; private set; }
    internal string Status { get; private set; } = "ТВ: ожидаем сигнал";
    internal void RestoreTarget(int pid) { }

    /// <summary>
    /// Emptying both lists makes the next Observe reseed the full disc. File errors while deleting
    /// the saved search are ignored.
    /// </summary>
    internal void Reset()
    {
        candidates.Clear();
        measurements.Clear();
        previousPosition = null;
        previousStage = 0;
        Strips = [];
        Target = null;
        AlternateTarget = null;
        Status = "ТВ: поиск сброшен";
        if (saveMeasurements)
            try { File.Delete(Path.Combine(TvStageSurvey.Folder, "signal-search.json")); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A now of 0 means the current Environment.TickCount64 is used.
    /// </summary>
    internal void Observe(int stage, System.Numerics.Vector3 position, string source, long now = 0)
    {
        if (now == 0)
            now = Environment.TickCount64;
        // Summing the coordinates lets one check reject a NaN or infinite value in any axis.
        if (stage is < 1 or > 4 || !float.IsFinite(position.X + position.Y + position.Z))
            return;
        // A repeat of the same stage within 3 units horizontally is ignored, so standing still
        // adds nothing. Z plays no part.
        var nearPrevious = previousPosition.HasValue && stage == previousStage &&
                             System.Numerics.Vector2.Distance(new(previousPosition.Value.X, previousPosition.Value.Y),
                                 new(position.X, position.Y)) < 3;
        if (nearPrevious)
            return;
        // Offsets with x²+y² ≤ 10000 form a disc of radius 100 cells, which is 200 units, at the
        // reading's Z. That is about 31,400 points.
        if (candidates.Count == 0 && measurements.Count == 0)
        {
            var center = WellBoundary.Center;
            for (var y = -100; y <= 100; y++)
                for (var x = -100; x <= 100; x++)
                    if (x * x + y * y <= 10000)
                        candidates.Add(new(center.X + x * 2, center.Y + y * 2, position.Z));
        }
        // The bands overlap at stage boundaries. A point 30 units away survives a stage 2 or 3
        // reading but not a stage 1 or 4 reading. Squared distances are compared to avoid a square
        // root.
        var low = stage switch { 1 => 58f, 2 => 28f, 3 => 8f, _ => 0f };
        var high = stage switch { 1 => float.PositiveInfinity, 2 => 62, 3 => 32, _ => 12 };
        var supported = candidates.Where(p =>
        {
            var distance = System.Numerics.Vector2.DistanceSquared(new(p.X, p.Y), new(position.X, position.Y));
            return distance >= low * low && distance <= high * high;
        }).ToList();
        // A reading that matches no candidate changes nothing, not even previousPosition, so a
        // later reading at the same spot is tried again.
        if (supported.Count == 0)
        {
            Status = "ТВ: противоречивый замер пропущен";
            return;
        }
        candidates.Clear();
        candidates.AddRange(supported);
        previousPosition = position;
        previousStage = stage;

        measurements.Add(new { stage, source, position = new[] { position.X, position.Y, position.Z }, remaining = candidates.Count });
        // For each yard line (constant Y), merge neighbouring X cells into one strip.
        var strips = new List<((float, float, float) Low, (float, float, float) High)>();
        // Rows group on the exact float Y, which seeded points share. A gap over 2.2 means a
        // missing cell and starts a new strip. For X values 10, 12, 14 and 18 the strips span 9–15
        // and 17–19.
        foreach (var row in candidates.GroupBy(p => p.Y))
        {
            var cells = row.OrderBy(p => p.X).ToArray();
            var start = 0;
            // Running i up to Length flushes the last run of each row.
            for (var i = 1; i <= cells.Length; i++)
                if (i == cells.Length || cells[i].X - cells[i - 1].X > Cell + 0.2f)
                {
                    strips.Add((new(cells[start].X - 1, cells[start].Y - 1, cells[start].Z),
                        new(cells[i - 1].X + 1, cells[i - 1].Y + 1, cells[i - 1].Z)));
                    start = i;
                }
        }
        Strips = strips.Select(s => (new System.Numerics.Vector3(s.Low.Item1, s.Low.Item2, s.Low.Item3),
            new System.Numerics.Vector3(s.High.Item1, s.High.Item2, s.High.Item3))).ToArray();
        var targets = FindTargets(candidates);
        // If the second area lies nearer the current Target, the order is swapped so that Target
        // stays on the same area between readings.
        if (Target is { } current && targets.Length == 2 &&
            System.Numerics.Vector3.DistanceSquared(targets[1], current) <
            System.Numerics.Vector3.DistanceSquared(targets[0], current))
            Array.Reverse(targets);
        var oldTarget = Target;
        var oldAlternate = AlternateTarget;
        Target = targets.Length > 0 ? targets[0] : null;
        // With only one area left, the alternate becomes whichever of the old target and old
        // alternate is farther from the new Target. With no areas, Target becomes null and
        // AlternateTarget keeps its value.
        if (targets.Length > 1)
            AlternateTarget = targets[1];
        else if (Target is { } target && oldTarget is { } previous && oldAlternate is { } old)
            AlternateTarget = System.Numerics.Vector3.DistanceSquared(target, old) <
                              System.Numerics.Vector3.DistanceSquared(target, previous) ? previous : old;
        Status = $"ТВ: возможных областей {targets.Length}";
        // Saving happens only when more than 1500 ms have passed since the last save. Because
        // lastSave starts at 0, the first save also needs now above 1500.
        if (!saveMeasurements || now - lastSave <= 1500)
            return;
        lastSave = now;
        // Diagnostics are best-effort.
        try
        {
            Directory.CreateDirectory(TvStageSurvey.Folder);
            File.WriteAllText(Path.Combine(TvStageSurvey.Folder, "signal-search.json"),
                System.Text.Json.JsonSerializer.Serialize(
                    new { measurements, targets = targets.Select(p => new[] { p.X, p.Y, p.Z }) },
                    Settings.JsonOptions));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // Split the remaining cells into connected areas and place a target at the cell
    // nearest the centre of each of the two largest areas.
    internal static System.Numerics.Vector3[] FindTargets(IReadOnlyList<System.Numerics.Vector3> points)
    {
        if (points.Count == 0)
            return [];
        var origin = points[0];
        // Keys are whole-cell offsets from the first point, so rounding absorbs float error in the
        // coordinates.
        var remaining = points.ToDictionary(p => ((int)MathF.Round((p.X - origin.X) / Cell),
            (int)MathF.Round((p.Y - origin.Y) / Cell)));
        var groups = new List<List<System.Numerics.Vector3>>();
        // An 8-connected flood fill. A cell can be queued more than once, but only the Remove that
        // succeeds adds it to the group.
        while (remaining.Count > 0)
        {
            var queue = new Queue<(int X, int Y)>();
            var first = remaining.First().Key;
            queue.Enqueue(first);
            var group = new List<System.Numerics.Vector3>();
            while (queue.TryDequeue(out var point))
                if (remaining.Remove(point, out var found))
                {
                    group.Add(found);
                    for (var y = -1; y <= 1; y++)
                        for (var x = -1; x <= 1; x++)
                            if ((x != 0 || y != 0) && remaining.ContainsKey((point.X + x, point.Y + y)))
                                queue.Enqueue((point.X + x, point.Y + y));
                }
            groups.Add(group);
        }
        // OrderByDescending is stable, so areas of equal size keep their discovery order. Each
        // target is the member cell nearest the area's mean, so it lies inside the area even when
        // the area is curved.
        return groups.OrderByDescending(g => g.Count).Take(2).Select(group =>
        {
            var mean = group.Aggregate(System.Numerics.Vector3.Zero, (a, b) => a + b) / group.Count;
            return group.MinBy(p => System.Numerics.Vector3.DistanceSquared(p, mean))!;
        }).ToArray();
    }
}

internal static class TvSoundSelfTest
{
    internal static void Run()
    {
        var t = new TvDeliveryTracker(false);
        var frame = new GameFrame(0, Array.Empty<GameObject>(), null, "", null, null, null, null, null, WellBoundary.Center,
            null, null, null, WellBoundary.Center, 0, 123, true, 0, false, false, false, false, false, false, false, 0, 0);
        // Two clean-ground observations 4 s apart must not complete the tracker without a sound.
        t.ObserveCleanGround(frame, 4, 1000);
        t.ObserveCleanGround(frame, 4, 5000);
        Expect(!t.Completed, "Clear ground screen completed without sound");
        t.Rune(5100);
        Expect(!t.Completed, "Unrelated sound completed without placement");
        var model = new GameObject(10281, WellBoundary.Center, 1f, 123, false, false, false, false, false, null, null);
        // Holding tool 10281 and then showing a model object at the centre is the placement
        // sequence.
        t.Observe(frame with { HeldToolId = 10281, TvOnGround = false }, 10000);
        t.Observe(frame with { Objects = [model] }, 10300);
        Expect(!t.Completed, "Placement completed without sound");
        t.Rune(10400);
        Expect(t.Completed, "Placement plus success sound failed");
        t.Reset();
        t.Observe(frame with { HeldToolId = 10281, TvOnGround = false }, 20000);
        t.Observe(frame with { Objects = [model] }, 20300);
        // A sound 5700 ms after the placement must not count.
        t.Rune(26000);
        Expect(!t.Completed, "Late unrelated sound completed placement");
        // This is reached only when every Expect passed, because the first failure throws.
        File.WriteAllText(Path.Combine(Settings.Folder, "tv-sound-self-test.txt"),
            "PASS: clear screen rejected; sound alone rejected; placement without sound rejected; placement + sound accepted; late sound rejected");
    }

    /// <summary>
    /// Throws a plain Exception carrying the message, which stops Run at the first failed check.
    /// </summary>
    internal static void Expect(bool value, string message)
    {
        if (!value)
            throw new Exception(message);
    }
}
