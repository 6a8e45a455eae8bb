// The .NET 5+ APIs that the update core and the starter call, for their net48 builds only
// (the csproj files compile this file for net48 alone).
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
            position += Header(der, ref position, 0x30);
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
