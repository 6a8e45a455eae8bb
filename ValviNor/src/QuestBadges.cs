using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;

namespace ValviNor;

sealed class QuestBadges : IDisposable
{
	/// <summary>
	/// The cache owns these bitmaps. Callers must not dispose them, and Dispose invalidates every
	/// bitmap handed out.
	/// </summary>
	readonly Dictionary<(string file, bool completed), Bitmap> cache = new();

	// Quest icons are rectangles; this makes them visually uniform.
	internal Bitmap Get(string name, bool completed)
	{
		if (cache.TryGetValue((name, completed), out var cached)) return cached;
		using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"ValviNor.assets.{name}.png")!;
		using var source = new Bitmap(stream);
		var bounds = DigitMarkers.VisibleBounds(source);
		var icon = new Bitmap(128, 128, PixelFormat.Format32bppPArgb);
		using var graphics = Graphics.FromImage(icon);
		graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
		// The visible area is fitted into 124 px, centred in 128 px with a 2 px margin. For
		// example, bounds of 62×31 give scale 2 and a target of (2, 33, 124, 62).
		var scale = Math.Min(124f / bounds.Width, 124f / bounds.Height);
		var target = Rectangle.Round(new RectangleF((128 - bounds.Width * scale) / 2,
			(128 - bounds.Height * scale) / 2, bounds.Width * scale, bounds.Height * scale));
		using var attributes = new ImageAttributes();
		// Incomplete quests are drawn grey using the 0.299/0.587/0.114 luma weights, with alpha
		// kept unchanged.
		if (!completed)
			attributes.SetColorMatrix(new ColorMatrix(new[]
			{
				new[] { .299f, .299f, .299f, 0f, 0f },
				new[] { .587f, .587f, .587f, 0f, 0f },
				new[] { .114f, .114f, .114f, 0f, 0f },
				new[] { 0f, 0f, 0f, 1f, 0f },
				new[] { 0f, 0f, 0f, 0f, 1f }
			}));
		graphics.DrawImage(source, target, bounds.X, bounds.Y, bounds.Width, bounds.Height, GraphicsUnit.Pixel, attributes);
		cache[(name, completed)] = icon;
		return icon;
	}

	public void Dispose()
	{
		foreach (var bitmap in cache.Values) bitmap.Dispose();
		cache.Clear();
	}
}
