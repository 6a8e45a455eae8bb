/*
 * Renders a distance label as a small bevelled octagonal plate bitmap in a red or gold style. Each
 * result is kept in a static cache keyed by style and formatted text, so repeated frames reuse it.
 * Draw is the entry point: it either copies the cached plate to rounded pixel coordinates or draws
 * it under a temporary translate-and-scale transform. Plate fills an outer octagon with a
 * four-stop vertical gradient and outlines it, fills and strokes a smaller inner octagon, and then
 * draws the text twice to give a one-pixel drop shadow.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ValviNor;

// Compact red (or gold) nameplate with distance. Rendered plates are cached per text and style.
public static class DistancePlate
{
  /// <summary>
  /// Keys look like "red:12.3 м". Distances that format to the same text share one bitmap, so 12.31
  /// and 12.34 both map to "red:12.3 м".
  /// </summary>
  static readonly Dictionary<string, Bitmap> Cache = [];

  /// <summary>
  /// Negative distances clamp to zero and at most one decimal is kept: 12.34 gives "12.3 м", 7
  /// gives "7 м" and -3 gives "0 м".
  /// </summary>
  internal static string Text(float distance) => $"{Math.Max(0, distance):0.#} м";

  internal static Bitmap Plate(Graphics reference, float distance, bool goldStyle = false)
  {
    var text = Text(distance);
    var key = (goldStyle ? "gold:" : "red:") + text;

    if (Cache.TryGetValue(key, out var cached)) return cached;

    // At 256 entries every cached bitmap is disposed and the cache is emptied, so a bitmap
    // returned by an earlier call must not be held across later calls.
    if (Cache.Count >= 256)
    {
      foreach (var bitmap in Cache.Values) bitmap.Dispose();

      Cache.Clear();
    }

    using var font = new Font("Segoe UI", 12, FontStyle.Bold, GraphicsUnit.Pixel);
    // Width is the measured text plus 24 pixels of padding, with a minimum of 64. The bitmap adds
    // 2 more pixels, and the translate below shifts drawing by 1 so the 1-pixel outline is not
    // clipped.
    var width = Math.Max(64f, reference.MeasureString(text, font).Width + 24f);
    var bitmapOutput = new Bitmap((int)Math.Ceiling(width) + 2, 28);
    using var g = Graphics.FromImage(bitmapOutput);
    g.TranslateTransform(1, 1);
    g.SmoothingMode = SmoothingMode.AntiAlias;
    using var format = new StringFormat
    {
      Alignment = StringAlignment.Center,
      LineAlignment = StringAlignment.Center,
      FormatFlags = StringFormatFlags.NoWrap
    };

    // The gold outer shape is inset by half a pixel and is one pixel narrower and shorter than the
    // red one. The inner shape sits 3 pixels in on each side.
    using (var shape = goldStyle ? Shape(.5f, .5f, width - 1, 25, 6) : Shape(0, 0, width, 26, 6))
    using (var fill =
           new LinearGradientBrush(
             new RectangleF(0, 0, width, 26),
             Color.White,
             Color.Black,
             90)
           {
             InterpolationColors =
               new ColorBlend
               {
                 Colors = goldStyle
                 ?
                 [
                   Color.FromArgb(255, 226, 153),
                   Color.FromArgb(177, 122, 40),
                   Color.FromArgb(78, 49, 18),
                   Color.FromArgb(208, 158, 68)
                 ]
                 :
                 [
                   Color.FromArgb(190, 181, 174),
                   Color.FromArgb(77, 73, 73),
                   Color.FromArgb(39, 37, 39),
                   Color.FromArgb(125, 115, 111)
                 ],
                 Positions = goldStyle ? [0f, .28f, .72f, 1f] : [0f, .25f, .7f, 1f]
               }
           })
    using (var outer = new Pen(goldStyle ? Color.FromArgb(56, 35, 14) : Color.FromArgb(24, 20, 22), 1))
    using (var inner = Shape(3, 3, width - 6, 20, 4))
    using (var fillInner =
           new LinearGradientBrush(
             new RectangleF(3, 3, width - 6, 20),
             goldStyle ? Color.FromArgb(35, 31, 25) : Color.FromArgb(32, 30, 33),
             goldStyle ? Color.FromArgb(13, 14, 16) : Color.FromArgb(12, 13, 16),
             90))
    using (var halo = new Pen(Color.FromArgb(55, 225, 20, 29), 3))
    using (var highlight = new Pen(goldStyle ? Color.FromArgb(199, 145, 49) : Color.FromArgb(190, 190, 25, 34)))
    {
      g.FillPath(fill, shape);
      g.DrawPath(outer, shape);
      g.FillPath(fillInner, inner);
      // Only the red style gets the wide translucent red halo around the inner panel.
      if (!goldStyle) g.DrawPath(halo, inner);
      g.DrawPath(highlight, inner);
    }

    using (var shadow = new SolidBrush(goldStyle ? Color.Black : Color.FromArgb(210, 0, 0, 0)))
    using (var foreground = new SolidBrush(goldStyle ? Color.FromArgb(255, 235, 190) : Color.FromArgb(255, 234, 192)))
    {
      // The shadow copy is drawn first and one pixel lower, so the foreground text lands on top of
      // it.
      g.DrawString(text, font, shadow, new RectangleF(0, 1, width, 26), format);
      g.DrawString(text, font, foreground, new RectangleF(0, 0, width, 26), format);
    }

    g.Dispose();
    // Preparation runs before the bitmap enters the cache, so every cached plate has already been
    // prepared.
    OverlayTransparency.Prepare(bitmapOutput);
    Cache.Add(key, bitmapOutput);

    return bitmapOutput;
  }

  /// <summary>
  /// Measures the red-style plate, building and caching it if needed.
  /// </summary>
  internal static float MeasureWidth(Graphics g, float distance) => Plate(g, distance).Width;

  public static void Draw(Graphics g, float x, float y, float distance, float scale = 1)
  {
    // A non-positive or non-finite scale, or a non-finite distance, draws nothing.
    if (scale <= 0 || !float.IsFinite(scale) || !float.IsFinite(distance))
      return;

    if (scale == 1)
    {
      g.DrawImageUnscaled(Plate(g, distance), (int)MathF.Round(x), (int)MathF.Round(y));

      return;
    }

    // The saved state is restored in finally, so the caller's transform comes back unchanged even
    // if drawing throws.
    var state = g.Save();

    try
    {
      g.TranslateTransform(x, y);
      g.ScaleTransform(scale, scale);
      g.DrawImageUnscaled(Plate(g, distance), 0, 0);
    }
    finally
    {
      g.Restore(state);
    }
  }

  /// <summary>
  /// Builds an octagon by cutting each corner of the rectangle diagonally by cut. For example,
  /// Shape(0, 0, 100, 26, 6) has its top edge from x 6 to 94 and its right edge from y 6 to 20.
  /// </summary>
  static GraphicsPath Shape(float x, float y, float w, float h, float cut)
  {
    var path = new GraphicsPath();

    PointF[] points =
    [
      new(x + cut, y), new(x + w - cut, y), new(x + w, y + cut), new(x + w, y + h - cut), new(x + w - cut, y + h),
      new(x + cut, y + h), new(x, y + h - cut), new(x, y + cut)
    ];

    path.AddPolygon(points);

    return path;
  }
}
