/*
 * Draws a distance plate bitmap built by DistancePlate.Plate so that it is centred on centerX with
 * its top edge at topY, optionally scaled.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ValviNor;

public static class GoldDistancePlate
{
    public static void Draw(Graphics g, float centerX, float topY, float distance, float scale = 1)
    {
        // A zero, negative or non-finite scale, or a non-finite distance, draws nothing.
        if (scale <= 0 || !float.IsFinite(scale) || !float.IsFinite(distance))
        {
            return;
        }

        if (scale == 1)
        {
            var bitmap = DistancePlate.Plate(g, distance, true);
            // At scale 1 the bitmap is placed on rounded pixels: width 61 at centerX 100 gives x =
            // 69.5, which rounds to 70.
            g.DrawImageUnscaled(bitmap,
                (int)MathF.Round(centerX - bitmap.Width / 2f),
                (int)MathF.Round(topY));
            return;
        }

        // The saved state is restored in finally, so the caller's transform stays unchanged even
        // if drawing throws.
        var state = g.Save();
        try
        {
            var bitmap = DistancePlate.Plate(g, distance, true);
            // The offset uses the scaled width to keep the centre on centerX: width 60 at scale 2
            // starts at centerX minus 60.
            g.TranslateTransform(centerX - bitmap.Width * scale / 2f, topY);
            g.ScaleTransform(scale, scale);
            g.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                new Rectangle(0, 0, bitmap.Width, bitmap.Height), GraphicsUnit.Pixel);
        }
        finally
        {
            g.Restore(state);
        }
    }
}
