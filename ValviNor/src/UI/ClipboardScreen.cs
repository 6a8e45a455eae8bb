/*
 * Reads an image from the clipboard and returns it as PNG bytes, scaled down when it is too large.
 * Available is a cheap check, and Read retries while the clipboard is busy.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValviNor.UI;

internal static class ClipboardScreen
{
    internal static bool Available()
    {
        // A COMException, typically while another process holds the clipboard, answers true so the
        // caller still tries Read.
        try { return System.Windows.Clipboard.GetDataObject()?.GetDataPresent("PNG") == true || System.Windows.Clipboard.ContainsImage(); }
        catch (System.Runtime.InteropServices.COMException) { return true; }
    }

    internal static async Task<byte[]?> Read()
    {
        // There are up to four attempts. A COMException on the first three waits 60 ms and
        // retries, while one on the fourth attempt propagates to the caller.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                // Many apps/screenshot tools put "PNG" as MemoryStream on the clipboard — prefer it
                // (it keeps transparency). Only if it's unavailable fall back to the standard image.
                BitmapSource? source = null;
                if (System.Windows.Clipboard.GetDataObject()?.GetData("PNG") is MemoryStream ms)
                {
                    // The stream's position is restored afterwards, because the object came from
                    // the clipboard's data object.
                    var pos = ms.Position;
                    try { ms.Position = 0; source = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0]; }
                    finally { ms.Position = pos; }
                }
                source ??= System.Windows.Clipboard.GetImage();
                if (source is null) return null;

                // Limits the longest side to 4096 px and the area to 16 million px, never
                // enlarging. For example, 6000×4000 gives min(0.683, 0.816) = 0.683, which is
                // about 4096×2731.
                var scale = Math.Min(1.0, Math.Min(4096.0 / Math.Max(source.PixelWidth, source.PixelHeight), Math.Sqrt(16_000_000.0 / ((double)source.PixelWidth * source.PixelHeight))));
                if (scale < 1) source = new TransformedBitmap(source, new ScaleTransform(scale, scale));
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(source));
                using var outStream = new MemoryStream();
                encoder.Save(outStream);
                return outStream.ToArray();
            }
            catch (System.Runtime.InteropServices.COMException) when (attempt < 3) { await Task.Delay(60); }
        }
        return null;
    }

}
