// The .NET 5+ APIs that the update core and the starter call, for their net48 builds only
// (the csproj files compile this file for net48 alone).
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit { }
}

internal static class Net48Polyfills
{
    extension(Convert)
    {
        public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
    }

    extension(SHA256)
    {
        public static byte[] HashData(Stream stream) { using var sha = SHA256.Create(); return sha.ComputeHash(stream); }
    }

    extension(File)
    {
        public static void Move(string source, string target, bool overwrite)
        {
            if (overwrite && File.Exists(target)) File.Replace(source, target, null);
            else File.Move(source, target);
        }
    }

    extension(Math)
    {
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

#if ZENRAVIA_STARTER
    // Lets a window handle be compared with 0, as nint compares on .NET 7+. Only the starter defines it: the
    // compiler also sees extension operators of a referenced assembly's internal copy and calls them ambiguous.
    extension(IntPtr)
    {
        public static bool operator ==(IntPtr handle, int value) => handle.ToInt64() == value;
        public static bool operator !=(IntPtr handle, int value) => handle.ToInt64() != value;
    }
#endif

    extension(ProcessStartInfo start)
    {
        /// <summary>Each argument added is appended, quoted, to Arguments.</summary>
        public Collection<string> ArgumentList => new ArgumentAppender(start);
    }

    sealed class ArgumentAppender(ProcessStartInfo start) : Collection<string>
    {
        protected override void InsertItem(int index, string item)
        {
            start.Arguments = (start.Arguments + " \"" + item + "\"").TrimStart();
            base.InsertItem(index, item);
        }
    }

    /// <summary>On Windows taskkill ends the whole tree; elsewhere (Mono) only the process itself ends.</summary>
    public static void Kill(this Process process, bool entireProcessTree)
    {
        if (!entireProcessTree || Environment.OSVersion.Platform != PlatformID.Win32NT) { process.Kill(); return; }
        using var taskkill = Process.Start(new ProcessStartInfo("taskkill", "/T /F /PID " + process.Id) { UseShellExecute = false, CreateNoWindow = true })!;
        taskkill.WaitForExit();
    }

    public static async Task<string> GetStringAsync(this HttpClient http, string uri, CancellationToken cancellation)
    {
        using var response = await http.GetAsync(uri, cancellation);
        return await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
    }

    public static bool Contains(this string text, string value, StringComparison comparison) => text.IndexOf(value, comparison) >= 0;

    public static Task<int> ReadAsync(this Stream stream, Memory<byte> buffer) =>
        MemoryMarshal.TryGetArray<byte>(buffer, out var array) ? stream.ReadAsync(array.Array!, array.Offset, array.Count) : throw new NotSupportedException();

    public static Task WriteAsync(this Stream stream, ReadOnlyMemory<byte> buffer) =>
        MemoryMarshal.TryGetArray(buffer, out var array) ? stream.WriteAsync(array.Array!, array.Offset, array.Count) : stream.WriteAsync(buffer.ToArray(), 0, buffer.Length);

    public static bool StartsWith(this string text, char value) => text.Length != 0 && text[0] == value;
    public static bool EndsWith(this string text, char value) => text.Length != 0 && text[text.Length - 1] == value;

    public static int Read(this Stream stream, Span<byte> buffer)
    {
        var array = new byte[buffer.Length];
        int read = stream.Read(array, 0, array.Length);
        array.AsSpan(0, read).CopyTo(buffer);
        return read;
    }

    /// <summary>Reads an SPKI ("PUBLIC KEY") or PKCS#1 ("RSA PUBLIC KEY") public key in PEM form.</summary>
    public static void ImportFromPem(this RSA rsa, string pem)
    {
        var der = Convert.FromBase64String(string.Concat(pem.Split('\n').Select(line => line.Trim()).Where(line => line.Length != 0 && !line.StartsWith("-----"))));
        int position = 0;
        if (pem.Contains("BEGIN PUBLIC KEY"))
        {
            Header(der, ref position, 0x30);
            int algorithm = Header(der, ref position, 0x30); // read first: "position +=" would add to the old position
            position += algorithm;
            Header(der, ref position, 0x03);
            position++; // unused bits of the BIT STRING
        }
        Header(der, ref position, 0x30);
        rsa.ImportParameters(new RSAParameters { Modulus = Integer(der, ref position), Exponent = Integer(der, ref position) });
    }

    static byte[] Integer(byte[] der, ref int position)
    {
        int length = Header(der, ref position, 0x02);
        int start = position;
        position += length;
        while (length > 1 && der[start] == 0) { start++; length--; }
        return der.Skip(start).Take(length).ToArray();
    }

    static int Header(byte[] der, ref int position, byte tag)
    {
        if (der[position++] != tag) throw new CryptographicException("Некорректный открытый ключ.");
        int length = der[position++];
        if (length < 0x80) return length;
        int count = length & 0x7F;
        length = 0;
        while (count-- > 0) length = length << 8 | der[position++];
        return length;
    }
}
