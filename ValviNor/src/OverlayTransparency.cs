using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ValviNor;

/// <summary>
/// Fits a bitmap for the overlay windows, which show through every pixel in their Fuchsia colour key
/// (MarkerSurface): a key-coloured pixel has no alpha blending there, so a half-transparent edge would
/// draw as a pink fringe.
/// </summary>
internal static class OverlayTransparency
{
    /// <summary>
    /// Pixels under alpha 96 become fully transparent and the rest fully opaque; an opaque pixel of the
    /// key colour itself is moved one step off it, so it is not punched through.
    /// </summary>
    internal static void Prepare(Bitmap bitmap)
    {
        var bounds = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        // Locking as 32bppArgb gives straight (not premultiplied) colour whatever the bitmap's format.
        var data = bitmap.LockBits(bounds, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            var row = new int[bitmap.Width];
            for (int y = 0; y < bitmap.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (int x = 0; x < row.Length; x++)
                {
                    uint pixel = (uint)row[x];
                    pixel = pixel >> 24 < 96 ? 0 : pixel | 0xFF000000;
                    if (pixel == 0xFFFF00FF) pixel = 0xFFFE00FF;
                    row[x] = (int)pixel;
                }
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
        }
        finally { bitmap.UnlockBits(data); }
    }
}
