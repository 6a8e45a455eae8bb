using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValviNor.UI;
using static ValviNor.UiCheck;

namespace ValviNor;

/// <summary>
/// --chat-upload-check: the chat's screenshot upload reads the clipboard (ClipboardScreen) before it
/// sends anything; this puts screenshots on the clipboard as screenshot tools do ("PNG" as a stream),
/// throws on the first broken rule and writes the PNG the chat would upload to <paramref name="path"/>.
/// It sends nothing and clears the clipboard at the end. Rules: a screenshot is offered and read back
/// with its size and transparency; a large one is scaled to a longest side of 4096 and at most 16
/// megapixels.
/// </summary>
internal static class ChatUploadChecks
{
    internal static void Run(string path)
    {
        try
        {
            var pixels = new byte[320 * 200 * 4];
            for (int i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3]) = (0xF5, 0x9A, 0xB3, 0xFF);
            pixels[3] = 0x80;
            Put(BitmapSource.Create(320, 200, 96, 96, PixelFormats.Bgra32, null, pixels, 320 * 4));
            Require(ClipboardScreen.Available(), "A PNG on the clipboard must be offered for upload");
            var upload = Wait(ClipboardScreen.Read()) ?? throw new InvalidOperationException("The screenshot on the clipboard was not read");
            var image = new FormatConvertedBitmap(Decode(upload), PixelFormats.Bgra32, null, 0);
            var corner = new byte[4];
            image.CopyPixels(new Int32Rect(0, 0, 1, 1), corner, 4, 0);
            Require(image.PixelWidth == 320 && image.PixelHeight == 200 && corner[3] == 0x80, "A small screenshot must be uploaded as it is, transparency kept");
            File.WriteAllBytes(path, upload);

            foreach (var (width, height, expected) in new[] { (8000, 3000, (4096, 1536)), (4096, 4096, (4000, 4000)) })
            {
                Put(BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, new byte[width * height], width));
                var scaled = Decode(Wait(ClipboardScreen.Read()) ?? throw new InvalidOperationException("A large screenshot was not read"));
                Require((scaled.PixelWidth, scaled.PixelHeight) == expected && scaled.PixelWidth * scaled.PixelHeight <= 16_000_000,
                    $"A {width}×{height} screenshot must be scaled to {expected.Item1}×{expected.Item2}");
            }
        }
        finally { Clipboard.Clear(); }
    }

    static void Put(BitmapSource image)
    {
        var png = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        encoder.Save(png);
        png.Position = 0;
        var data = new DataObject();
        data.SetData("PNG", png, false);
        Clipboard.SetDataObject(data, true);
    }

    static BitmapSource Decode(byte[] png) => BitmapDecoder.Create(new MemoryStream(png), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
}
