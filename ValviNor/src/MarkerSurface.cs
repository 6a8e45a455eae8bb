/*
 * Draws overlay content in borderless, topmost windows and moves them cheaply. `MarkerPointFilter`
 * smooths a tracked position over time. `MarkerSurface` caches rendered content in a bitmap keyed
 * by a string and repaints only when the key or size changes. Fuchsia serves as both background
 * and transparency key, so cleared pixels show through. `WindowMoveBatch` collects moves from
 * several surfaces and applies them together when disposed.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ValviNor;

internal sealed class MarkerPointFilter
{
    private PointF point;
    /// <summary>
    /// A value of 0 means no history, so a timestamp of 0 always snaps.
    /// </summary>
    private long lastTime;

    internal PointF Update(PointF target, long now)
    {
        long delta = now - lastTime;
        float dx = target.X - point.X;
        float dy = target.Y - point.Y;
        // The point snaps to the target on the first update, after a gap over 250 ms, or on a jump
        // over 180 pixels.
        if (lastTime == 0 || delta > 250 || dx * dx + dy * dy > 180f * 180f)
        {
            point = target;
        }
        else if (dx * dx + dy * dy > 0.75f * 0.75f)
        {
            // Exponential approach with a 45 ms time constant. A 16 ms step gives t ≈ 0.30, so the
            // point covers 30% of the gap. A 45 ms step gives t ≈ 0.63.
            float t = 1f - MathF.Exp(-Math.Clamp(delta, 1, 250) / 45f);
            point = new PointF(point.X + dx * t, point.Y + dy * t);
        }
        lastTime = now;
        return point;
    }
}

internal sealed class MarkerSurface : Form
{
    private Bitmap? pixels;
    private string? contentKey;

    internal MarkerSurface()
    {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = TransparencyKey = Color.Fuchsia;
        DoubleBuffered = true;
    }

    /// <summary>
    /// Showing the overlay does not take focus from the active window.
    /// </summary>
    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            // These extended style bits are added to every native handle created for the form.
            parameters.ExStyle |= 0x00080000 | 0x00000080 | 0x00000020 | 0x08000000;
            return parameters;
        }
    }

    internal void Present(Rectangle bounds, string key, Action<Graphics> draw)
        => Present(bounds, key, draw, null);

    internal void Present(Rectangle bounds, string key, Action<Graphics> draw, WindowMoveBatch? moves)
    {
        // Same key and same size reuse the cached bitmap without calling `draw`, so the key must
        // change whenever the drawing would.
        bool redraw = contentKey != key || pixels?.Size != bounds.Size;
        if (redraw)
        {
            // The bitmap is reallocated only on a size change. A key change alone redraws into the
            // existing one.
            if (pixels?.Size != bounds.Size)
            {
                pixels?.Dispose();
                pixels = new Bitmap(bounds.Width, bounds.Height);
            }
            using (var graphics = Graphics.FromImage(pixels))
            {
                // Clearing to the transparency key erases old content and leaves undrawn areas
                // see-through.
                graphics.Clear(Color.Fuchsia);
                draw(graphics);
            }
            contentKey = key;
        }
        // A size change sets `Bounds` directly. A pure move goes through native positioning,
        // either immediately or deferred into the batch.
        if (Size != bounds.Size) Bounds = bounds;
        else if (Location != bounds.Location)
        {
            if (moves is null) SetWindowPos(Handle, 0, bounds.X, bounds.Y, 0, 0, 0x0400 | 0x0010 | 0x0004 | 0x0001);
            else moves.Add(Handle, bounds.Location);
        }
        if (!Visible) Show();
        // Only invalidated after a redraw, since a move alone needs no repaint.
        if (redraw) Invalidate();
    }

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    protected override void OnPaint(PaintEventArgs e)
    {
        // Paint only blits the cached bitmap. Drawing happens in `Present`.
        if (pixels is not null) e.Graphics.DrawImageUnscaled(pixels, 0, 0);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) pixels?.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// Moves are recorded by `Add` and applied only when the batch is disposed.
/// </summary>
internal sealed class WindowMoveBatch : IDisposable
{
    private readonly List<(nint Handle, Point Location)> moves = [];

    internal void Add(nint window, Point location) => moves.Add((window, location));

    public void Dispose()
    {
        if (moves.Count == 0) return;
        nint batch = BeginDeferWindowPos(moves.Count);
        if (batch != 0)
        {
            foreach (var move in moves)
            {
                batch = DeferWindowPos(batch, move.Handle, 0, move.Location.X, move.Location.Y, 0, 0,
                    0x0400 | 0x0010 | 0x0004 | 0x0001);
                // A zero handle means deferral failed, and the fallback below moves each window on
                // its own.
                if (batch == 0) break;
            }
            // Success returns here. Otherwise every recorded move is applied again individually.
            if (batch != 0 && EndDeferWindowPos(batch)) return;
        }
        foreach (var move in moves)
            SetWindowPos(move.Handle, 0, move.Location.X, move.Location.Y, 0, 0, 0x0400 | 0x0010 | 0x0004 | 0x0001);
    }

    [DllImport("user32.dll")]
    private static extern nint BeginDeferWindowPos(int count);
    [DllImport("user32.dll")]
    private static extern nint DeferWindowPos(nint batch, nint window, nint after, int x, int y, int w, int h, uint flags);
    [DllImport("user32.dll")]
    private static extern bool EndDeferWindowPos(nint batch);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint after, int x, int y, int w, int h, uint flags);
}
