using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValviNor;

/// <summary>The program's icon, drawn from the brand symbol (Zenravia.Brand.Symbol) for forms, the tray and WPF windows.</summary>
internal static class AppIcon
{
    private static byte[]? png;

    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);

    /// <summary>Reads the symbol once, at start, before any window asks for it.</summary>
    internal static void Initialize()
    {
        if (png is not null) return;
        using var stream = typeof(AppIcon).Assembly.GetManifestResourceStream("Zenravia.Brand.Symbol")
            ?? throw new InvalidOperationException("Отсутствует значок программы.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        png = buffer.ToArray();
    }

    /// <summary>A new 32×32 icon the caller owns and disposes.</summary>
    internal static Icon Create()
    {
        Initialize();
        using var source = new Bitmap(new MemoryStream(png!));
        using var bitmap = new Bitmap(source, 32, 32);
        nint handle = bitmap.GetHicon();
        try
        {
            // FromHandle does not own the handle; the clone does, so the handle is freed here.
            using var borrowed = Icon.FromHandle(handle);
            return (Icon)borrowed.Clone();
        }
        finally { DestroyIcon(handle); }
    }

    /// <summary>The form gets its own icon, disposed with the form.</summary>
    internal static void Apply(Form form)
    {
        var icon = Create();
        form.Icon = icon;
        form.Disposed += (_, _) => icon.Dispose();
    }

    internal static ImageSource Wpf()
    {
        Initialize();
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png!);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
