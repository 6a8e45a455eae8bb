// Stands in for the update server https://downloads.example: GET /api/desktop/v2/updates/latest answers
// {"release": <RS256 envelope of the manifest>} (or {"release": null}) and GET /api/desktop/v2/updates/1/download
// the archive. The archive is built from a folder and a version given on the command line, the manifest is
// signed with the development key zenravia-next-dev-1 (zenravia-next-dev-1.pem, embedded). Listens on 127.0.0.1.
//   UpdateServer <folder> <version> [--port 5080] [--fault unpublished|bad-signature|wrong-size|wrong-hash]
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace UpdateServerStandIn;

public static class Release
{
    public const string DownloadPath = "/api/desktop/v2/updates/1/download";

    /// <summary>The archive of folder (with a version.json for version, next-dev channel, when the folder has
    /// none) and its signed manifest envelope; fault spoils the signature, size or hash on purpose.</summary>
    public static (byte[] Archive, string Envelope) Build(string folder, string version, string fault = "")
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                zip.CreateEntryFromFile(file, Path.GetRelativePath(folder, file).Replace('\\', '/'));
            if (!File.Exists(Path.Combine(folder, "version.json")))
                using (var writer = new StreamWriter(zip.CreateEntry("version.json").Open()))
                    writer.Write(JsonSerializer.Serialize(new { version, channel = "next-dev", dependencies_external = !File.Exists(Path.Combine(folder, "Runtime", "python", "python.exe")) }));
        }
        byte[] archive = buffer.ToArray();
        string sha256 = fault == "wrong-hash" ? new string('0', 64) : Convert.ToHexString(SHA256.HashData(archive)).ToLowerInvariant();
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new { version, sha256, size = archive.Length + (fault == "wrong-size" ? 1 : 0), download_path = DownloadPath, notes = "", mandatory = false });
        using var key = RSA.Create();
        using (var pem = new StreamReader(typeof(Release).Assembly.GetManifestResourceStream("zenravia-next-dev-1.pem")!)) key.ImportFromPem(pem.ReadToEnd());
        byte[] signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (fault == "bad-signature") signature[0] ^= 0xFF;
        return (archive, JsonSerializer.Serialize(new { algorithm = "RS256", key_id = "zenravia-next-dev-1", payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }));
    }

    public static void Main(string[] args)
    {
        string Option(string name, string fallback) => Array.IndexOf(args, name) is int at and >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
        if (args.Length < 2) { Console.Error.WriteLine("UpdateServer <folder> <version> [--port 5080] [--fault unpublished|bad-signature|wrong-size|wrong-hash]"); Environment.Exit(2); }
        string fault = Option("--fault", ""), port = Option("--port", "5080");
        var (archive, envelope) = Build(args[0], args[1], fault);
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"update server stand-in: {args[1]} from {args[0]} ({archive.Length} bytes) on http://127.0.0.1:{port}/ {fault}");
        while (true)
        {
            var context = listener.GetContext();
            string path = context.Request.Url!.AbsolutePath;
            byte[] body = path switch
            {
                "/api/desktop/v2/updates/latest" => Encoding.UTF8.GetBytes("{\"release\":" + (fault == "unpublished" ? "null" : envelope) + "}"),
                DownloadPath => archive,
                _ => [],
            };
            if (body.Length == 0) context.Response.StatusCode = 404;
            context.Response.ContentType = path == DownloadPath ? "application/zip" : "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body);
            context.Response.Close();
            Console.WriteLine($"{context.Request.HttpMethod} {path} {context.Response.StatusCode}");
        }
    }
}
