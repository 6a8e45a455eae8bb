/*
 * Parses a texture dictionary file into textures keyed by name. Read walks the chunks inside the
 * outer dictionary chunk, passes the struct body of each texture-native chunk to Native, and keeps
 * only the requested names. Native reads a fixed 88-byte header, an optional palette and then each
 * mip level; block-compressed levels are kept unchanged, and all others pass through Rgba, which
 * expands them to 4 bytes per pixel. Every offset is checked against the end of its enclosing
 * chunk, and a bad length throws InvalidDataException.
 */
using System.Text;
using Vortice.DXGI;

namespace ValviNor;

/// <summary>
/// One texture of a RenderWare .txd dictionary (D3D8/D3D9 native textures, as CrateMesh reads the
/// .dff beside it). DXT1/3/5 stay block-compressed; every other raster becomes R8G8B8A8 rows.
/// </summary>
internal sealed record CrateTexture(int Width, int Height, Format Format, bool Alpha, byte[][] Mips)
{
    /// <summary>
    /// Reads the textures of the dictionary whose names are in names, compared without case. A
    /// texture the dictionary lacks is simply absent from the result.
    /// </summary>
    internal static IReadOnlyDictionary<string, CrateTexture> Read(string path, IEnumerable<string> names)
    {
        // Both the requested names and the result compare without case, so a request for "Crate"
        // returns the texture under the name stored in the file, for example "crate".
        var wanted = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        var result = new Dictionary<string, CrateTexture>(StringComparer.OrdinalIgnoreCase);
        var data = File.ReadAllBytes(path);
        if (data.Length < 12 || BitConverter.ToUInt32(data, 0) != 0x16) throw new InvalidDataException("Invalid TXD dictionary");
        // The outer chunk's declared size limits the walk and is clamped to the file length, so a
        // header that claims more than the file holds stops at the end of the file.
        int end = Math.Min(data.Length, 12 + (int)BitConverter.ToUInt32(data, 4));
        // Each chunk starts with a 12-byte header: the type, the payload size and a third word
        // this code does not read. The loop only reads a header when all 12 bytes are present.
        for (int at = 12; at + 12 <= end;)
        {
            uint type = BitConverter.ToUInt32(data, at), size = BitConverter.ToUInt32(data, at + 4);
            // A child whose size runs past the parent's end throws instead of being skipped.
            if (size > end - at - 12) throw new InvalidDataException("Invalid TXD chunk length");
            // A texture native holds a struct chunk (type 1) first; its 12-byte header is skipped.
            if (type == 0x15 && size >= 12 + 88 && BitConverter.ToUInt32(data, at + 12) == 1)
            {
                // The struct body starts 24 bytes into the texture chunk, after two headers, and
                // Native's end comes from the struct's own size word at offset 16.
                var texture = Native(data, at + 24, at + 24 + (int)BitConverter.ToUInt32(data, at + 16), out string name);
                if (wanted.Contains(name)) result[name] = texture;
            }
            at += 12 + (int)size;
        }
        return result;
    }

    static CrateTexture Native(byte[] data, int at, int end, out string name)
    {
        if (end > data.Length || end - at < 88) throw new InvalidDataException("Invalid TXD texture");
        uint platform = BitConverter.ToUInt32(data, at);
        // The name is a fixed 32-byte field padded with zero bytes; only the text before the first
        // zero is kept.
        name = Encoding.ASCII.GetString(data, at + 8, 32).Split('\0')[0];
        uint raster = BitConverter.ToUInt32(data, at + 72), fourCc = BitConverter.ToUInt32(data, at + 76);
        int width = BitConverter.ToUInt16(data, at + 80), height = BitConverter.ToUInt16(data, at + 82), levels = Math.Max(1, (int)data[at + 85]);
        // D3D8 keeps an alpha flag where D3D9 keeps the format, and a DXT number where D3D9 keeps flags.
        bool alpha = platform == 8 ? fourCc != 0 : (data[at + 87] & 1) != 0;
        // On D3D9 the three FourCC values select DXT 1, 3 or 5; any other value, including the
        // plain raster formats, gives 0 and takes the uncompressed path.
        int dxt = platform == 8 ? data[at + 87] : fourCc switch { 0x31545844 => 1, 0x33545844 => 3, 0x35545844 => 5, _ => 0 };
        // The sizes are 16-bit fields; zero and anything over 4096 are refused, which also caps
        // one decoded level at 4096·4096·4 bytes.
        if (width is 0 or > 4096 || height is 0 or > 4096) throw new InvalidDataException("Invalid TXD texture size");
        int position = at + 88;
        byte[]? palette = null;
        // Raster flag 0x2000 gives a 256-entry palette, and 0x4000 alone gives a 16-entry one;
        // entries are 4 bytes each, so 1024 or 64 bytes are copied.
        if ((raster & 0x6000) != 0)
        {
            int colours = (raster & 0x2000) != 0 ? 256 : 16;
            if (position + colours * 4 > end) throw new InvalidDataException("Truncated TXD palette");
            palette = data[position..(position + colours * 4)];
            position += colours * 4;
        }
        var mips = new List<byte[]>();
        // Levels also stop when the struct runs out of data, so a header that claims more levels
        // than are stored yields fewer mips instead of an error.
        for (int level = 0; level < levels && position + 4 <= end; level++)
        {
            // Each level is a 4-byte length followed by its data. Sizes halve per level but never
            // drop below 1, so a 256×64 texture at level 7 is 2×1.
            int size = BitConverter.ToInt32(data, position), w = Math.Max(1, width >> level), h = Math.Max(1, height >> level);
            if (size < 0 || position + 4 + size > end) throw new InvalidDataException("Truncated TXD level");
            var bytes = data[(position + 4)..(position + 4 + size)];
            position += 4 + size;
            // A DXT level shorter than its block count ends the chain instead of failing. Blocks
            // cover 4×4 pixels and take 8 bytes for DXT1 and 16 otherwise, so even a 2×1 DXT1
            // level needs one 8-byte block.
            if (dxt != 0 && size < Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * (dxt == 1 ? 8 : 16)) break;
            // Masking with 0xF00 passes only the pixel-format part of the raster flags to Rgba.
            mips.Add(dxt != 0 ? bytes : Rgba(bytes, w * h, raster & 0xF00, palette));
        }
        // At least one level must survive, so a first DXT level that is too short throws here.
        if (mips.Count == 0) throw new InvalidDataException("TXD texture has no levels");
        var format = dxt switch { 1 => Format.BC1_UNorm, 3 => Format.BC2_UNorm, 5 => Format.BC3_UNorm, _ => Format.R8G8B8A8_UNorm };
        // DXT3 and DXT5 carry alpha in their blocks, so they count as transparent whatever the
        // header flag says.
        return new(width, height, format, alpha || dxt is 3 or 5, [.. mips]);
    }

    /// <summary>Expands a D3D (BGRA-ordered) or paletted raster into RGBA bytes.</summary>
    static byte[] Rgba(byte[] source, int pixels, uint raster, byte[]? palette)
    {
        var rgba = new byte[pixels * 4];
        // Bytes per source pixel: paletted rasters use one index byte, formats 0x500 and 0x600 use
        // four bytes stored blue first (0x600 ignores the fourth byte), 0x400 uses one grey byte,
        // and every other format uses two bytes.
        int step = palette != null ? 1 : raster switch { 0x500 or 0x600 => 4, 0x400 => 1, _ => 2 };
        // A 64-byte palette has 16 entries and packs two indices into each byte, so 100 pixels
        // need only 50 bytes.
        if (source.Length < pixels * step / (palette?.Length == 64 ? 2 : 1)) throw new InvalidDataException("Truncated TXD pixels");
        for (int i = 0; i < pixels; i++)
        {
            byte r, g, b, a = 255;
            if (palette != null)
            {
                // With packed indices, the even pixel takes the low four bits and the odd pixel
                // the high four, so the byte 0xAB gives index 11 and then index 10.
                int index = palette.Length == 64 ? source[i / 2] >> (i % 2 * 4) & 15 : source[i];
                (r, g, b, a) = (palette[index * 4], palette[index * 4 + 1], palette[index * 4 + 2], palette[index * 4 + 3]);
            }
            else if (step == 4) (b, g, r, a) = (source[i * 4], source[i * 4 + 1], source[i * 4 + 2], raster == 0x600 ? (byte)255 : source[i * 4 + 3]);
            else if (step == 1) r = g = b = source[i];
            else
            {
                // Two-byte pixels are little-endian words. Format 0x200 splits them 5-6-5, 0x300
                // into four 4-bit fields with alpha on top, and the rest 1-5-5-5, where only 0x100
                // treats a clear top bit as transparent. Fields are scaled to 0–255, so a 5-bit 31
                // becomes 255 and a 4-bit 15 times 17 becomes 255.
                int v = BitConverter.ToUInt16(source, i * 2);
                (r, g, b, a) = raster switch
                {
                    0x200 => ((byte)((v >> 11) * 255 / 31), (byte)((v >> 5 & 63) * 255 / 63), (byte)((v & 31) * 255 / 31), (byte)255),
                    0x300 => ((byte)((v >> 8 & 15) * 17), (byte)((v >> 4 & 15) * 17), (byte)((v & 15) * 17), (byte)((v >> 12) * 17)),
                    _ => ((byte)((v >> 10 & 31) * 255 / 31), (byte)((v >> 5 & 31) * 255 / 31), (byte)((v & 31) * 255 / 31), raster == 0x100 && v >> 15 == 0 ? (byte)0 : (byte)255),
                };
            }
            (rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]) = (r, g, b, a);
        }
        return rgba;
    }
}
