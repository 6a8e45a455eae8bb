using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Reflection;

namespace ValviNor;

/// <summary>
/// The code-lock panel of the overlay: the lock marker and the digits found so far (marker_0…9),
/// each in its own cell. Like DigitMarkers, the artwork is decoded once on the thread pool and every
/// instance draws from its own clones, so disposing one panel never frees another's bitmaps.
/// </summary>
internal sealed class CodePanel : IDisposable
{
    private static readonly Lazy<Task<CodePanel>> prepared = new(() => Task.Run(() => new CodePanel(true)));
    private readonly Bitmap[] digits = new Bitmap[10];
    private readonly Bitmap codeLock;

    internal static Task PrepareAsync() => prepared.Value;

    internal CodePanel(bool preparing = false)
    {
        if (!preparing && prepared.IsValueCreated && prepared.Value.IsCompletedSuccessfully)
        {
            CodePanel source = prepared.Value.Result;
            for (int i = 0; i < 10; i++) digits[i] = (Bitmap)source.digits[i].Clone();
            codeLock = (Bitmap)source.codeLock.Clone();
            return;
        }
        for (int i = 0; i < 10; i++) digits[i] = Load($"marker_{i}.png");
        codeLock = Load("marker_code_lock.png");
    }

    private static Bitmap Load(string name)
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValviNor.assets." + name)
            ?? throw new InvalidOperationException("Missing code panel icon: " + name);
        using Bitmap source = new(stream);
        Bitmap icon = new(96, 96, PixelFormat.Format32bppPArgb);
        using (Graphics graphics = Graphics.FromImage(icon))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(source, new Rectangle(0, 0, 96, 96));
        }
        return icon;
    }

    /// <summary>
    /// Draws the lock and four digit cells across <paramref name="size"/>; an unknown digit (outside
    /// 0…9) leaves its cell empty. A complete code gets a green frame; transparent draws no background.
    /// </summary>
    internal void Draw(Graphics graphics, Size size, IReadOnlyList<int> code, bool complete, bool transparent)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        Rectangle bounds = new(2, 2, size.Width - 4, size.Height - 4);
        if (!transparent)
        {
            using SolidBrush background = new(Color.FromArgb(230, 16, 20, 32));
            graphics.FillRectangle(background, bounds);
        }
        using (Pen frame = new(complete ? Color.FromArgb(255, 21, 150, 74) : Color.FromArgb(255, 41, 46, 63), 3f))
            graphics.DrawRectangle(frame, bounds);
        // Five equal squares: the lock, then the four digits.
        int cell = Math.Min(bounds.Height - 16, (bounds.Width - 16) / 5);
        int top = bounds.Top + (bounds.Height - cell) / 2;
        graphics.DrawImage(codeLock, new Rectangle(bounds.Left + 8, top, cell, cell));
        using Pen slot = new(Color.FromArgb(255, 146, 153, 173), 2f);
        for (int i = 0; i < 4; i++)
        {
            Rectangle place = new(bounds.Left + 8 + cell * (i + 1), top, cell, cell);
            place.Inflate(-4, -4);
            graphics.DrawRectangle(slot, place);
            if (i < code.Count && code[i] is >= 0 and <= 9) graphics.DrawImage(digits[code[i]], place);
        }
    }

    public void Dispose()
    {
        foreach (Bitmap digit in digits) digit?.Dispose();
        codeLock?.Dispose();
    }
}
