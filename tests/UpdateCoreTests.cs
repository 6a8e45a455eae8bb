/*
 * Exercises the update pipeline with throwaway data. Signed manifests are built with a fresh RSA
 * key and checked by UpdateManifest.Verify. Zip archives are written to disk with a manifest
 * matching their real hash and size, then passed to UpdateArchive.Validate and Extract. Staged
 * files are applied to an install folder and rolled back by UpdateFiles. Helpers start from a
 * known-good default and change one field at a time, so each refusal tests a single rule.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValviNor.UpdateCore;

public sealed class UpdateCoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty temp folder,
    /// and Dispose deletes it recursively afterwards.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("update-core-").FullName;
    readonly RSA key = RSA.Create(2048);

    public void Dispose() { key.Dispose(); Directory.Delete(folder, true); }

    /// <summary>
    /// Signs the exact UTF-8 bytes of the serialized payload with SHA-256 and PKCS#1 v1.5 padding,
    /// then base64-encodes both. The default algorithm and key id are the values Verify accepts,
    /// and the first test shows that changing either one is refused.
    /// </summary>
    static string Envelope(RSA signer, object payload, string algorithm = "RS256", string keyId = "zenravia-next-dev-1")
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        return JsonSerializer.Serialize(new { algorithm, key_id = keyId, payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(signer.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
    }

    /// <summary>
    /// The defaults form a payload that Verify accepts. The default hash is 64 'a' characters,
    /// which are valid hex digits of the right length.
    /// </summary>
    static object Payload(string version = "1.2.3", string? sha = null, long size = 10, string path = "/api/desktop/v2/updates/7/download") =>
        new { version, sha256 = sha ?? new string('a', 64), size, download_path = path, notes = "", mandatory = false };

    (string Archive, UpdateManifest Manifest) Archive(Action<ZipArchive>? extra = null, string version = "1.2.3", string channel = "next-dev", bool python = true, bool external = false, params string[] skip)
    {
        // The manifest always carries version 1.2.3 and the archive's real SHA-256 and length,
        // whatever version is written into version.json. Passing version 1.2.4 therefore produces
        // a mismatch between the two.
        string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // Names listed in skip are left out, which lets a test drop a required entry such as
            // the client executable or version.json.
            void Add(string name, string text) { if (skip.Contains(name)) return; using var writer = new StreamWriter(zip.CreateEntry(name).Open()); writer.Write(text); }
            Add("Zenravia.Next.Client.exe", "client");
            Add("version.json", JsonSerializer.Serialize(new { version, channel, dependencies_external = external }));
            if (python) Add("Runtime/python/python.exe", "python");
            extra?.Invoke(zip);
        }
        var bytes = File.ReadAllBytes(path);
        return (path, new UpdateManifest("1.2.3", Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length, "/api/desktop/v2/updates/7/download", "", false));
    }

    [Fact]
    public void Verify_accepts_the_signed_release_and_refuses_everything_else()
    {
        string pem = key.ExportSubjectPublicKeyInfoPem();
        var manifest = UpdateManifest.Verify(Envelope(key, Payload()), pem);
        Assert.Equal(("1.2.3", 10L, "/api/desktop/v2/updates/7/download"), (manifest.Version, manifest.Size, manifest.DownloadPath));
        // The key is also accepted as a PKCS#1 RSA public key PEM, not only as
        // SubjectPublicKeyInfo.
        Assert.Equal("1.2.3", UpdateManifest.Verify(Envelope(key, Payload()), key.ExportRSAPublicKeyPem()).Version);
        Assert.Throws<CryptographicException>(() => UpdateManifest.Verify(Envelope(key, Payload(), algorithm: "RS512"), pem));
        Assert.Throws<CryptographicException>(() => UpdateManifest.Verify(Envelope(key, Payload(), keyId: "other"), pem));
        using (var other = RSA.Create(2048)) Assert.Throws<CryptographicException>(() => UpdateManifest.Verify(Envelope(other, Payload()), pem));
        // An oversized blank envelope is rejected as bad data, not as a signature failure.
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Verify(new string(' ', 65537), pem));
        // Each payload breaks one rule and is otherwise valid: a two-part version, a prerelease
        // suffix, a non-hex hash, a zero size, a size one byte over 512 MiB, and an absolute URL
        // instead of a relative path.
        foreach (var bad in new[] { Payload(version: "1.2"), Payload(version: "1.2.3-beta"), Payload(sha: "xyz"), Payload(size: 0), Payload(size: 512L * 1024 * 1024 + 1), Payload(path: "https://evil/x") })
            Assert.Throws<InvalidDataException>(() => UpdateManifest.Verify(Envelope(key, bad), pem));
        Assert.True(manifest.IsNewerThan("1.2.2-beta+4"));
        // Build metadata is ignored, so 1.2.3 is equal to 1.2.3+build and therefore not newer than
        // it.
        Assert.False(manifest.IsNewerThan("1.2.3+build"));
        // Parts are compared as numbers: 10 is greater than 2, so 1.10.0 is newer than 1.2.3.
        Assert.False(manifest.IsNewerThan("1.10.0"));
    }

    [Fact]
    public void Validate_lists_the_files_of_a_good_archive_and_refuses_bad_ones()
    {
        var (archive, manifest) = Archive(zip => zip.CreateEntry("Runtime/"));
        // The extra Runtime/ directory entry does not appear in the result, so only file entries
        // are listed, in archive order.
        Assert.Equal(["Zenravia.Next.Client.exe", "version.json", "Runtime/python/python.exe"], UpdateArchive.Validate(archive, manifest));
        Assert.Throws<InvalidDataException>(() => UpdateArchive.Validate(archive, manifest with { Size = manifest.Size + 1 }));
        // A hash mismatch throws CryptographicException, while the size mismatch above throws
        // InvalidDataException.
        Assert.Throws<CryptographicException>(() => UpdateArchive.Validate(archive, manifest with { Sha256 = new string('0', 64) }));
        void Refused(Action<ZipArchive>? extra = null, string version = "1.2.3", string channel = "next-dev", bool python = true, params string[] skip)
        {
            var (path, m) = Archive(extra, version, channel, python, false, skip);
            Assert.Throws<InvalidDataException>(() => UpdateArchive.Validate(path, m));
        }
        Refused(zip => { for (int i = 0; i < 5000; i++) zip.CreateEntry("f" + i); });
        // This name differs from version.json only in letter case.
        Refused(zip => zip.CreateEntry("VERSION.JSON"));
        // The entry named link carries the external attributes shown, and Validate must refuse it.
        Refused(zip => zip.CreateEntry("link").ExternalAttributes = unchecked((int)0xA1FF0000));
        foreach (var name in new[] { "/rooted", "../up", "a/../../b", "CON.txt", "lpt1", "dot.", "space ", "c:x" }) Refused(zip => zip.CreateEntry(name));
        Refused(skip: "Zenravia.Next.Client.exe");
        Refused(skip: "version.json");
        Refused(version: "1.2.4");
        Refused(channel: "stable");
        // Without an external-dependencies flag, the bundled Python runtime is required.
        Refused(python: false);
        var (external, externalManifest) = Archive(python: false, external: true);
        // When version.json declares external dependencies, the archive is valid without Python
        // and lists only the client and version.json.
        Assert.Equal(2, UpdateArchive.Validate(external, externalManifest).Count);
    }

    [Fact]
    public void Extract_writes_under_the_target_and_never_over_an_existing_file()
    {
        var (archive, manifest) = Archive();
        string target = Path.Combine(folder, "job");
        UpdateArchive.Extract(archive, target, manifest);
        Assert.Equal("python", File.ReadAllText(Path.Combine(target, "Runtime", "python", "python.exe")));
        File.Delete(Path.Combine(target, "version.json"));
        // Re-extracting after one file was deleted still fails, because the other files already
        // exist. The check below shows the existing client file was not overwritten.
        Assert.Throws<IOException>(() => UpdateArchive.Extract(archive, target, manifest));
        Assert.Equal("client", File.ReadAllText(Path.Combine(target, "Zenravia.Next.Client.exe")));
        Assert.Equal(Path.Combine(target, "a", "b"), UpdateArchive.Within(target, "a/b"));
        Assert.Throws<InvalidDataException>(() => UpdateArchive.Within(target, "a/../../b"));
    }

    [Fact]
    public void Apply_backs_up_journals_and_rolls_back()
    {
        string stage = Path.Combine(folder, "stage"), install = Path.Combine(folder, "install"), backup = Path.Combine(folder, "backup");
        Directory.CreateDirectory(Path.Combine(stage, "sub"));
        Directory.CreateDirectory(install);
        foreach (var name in new[] { "ValviNor.exe", "a.txt", "sub/new.txt" }) File.WriteAllText(Path.Combine(stage, name), "new " + name);
        File.WriteAllText(Path.Combine(install, "a.txt"), "old");
        File.WriteAllText(Path.Combine(install, "ValviNor.exe"), "old exe");
        UpdateFiles.Apply(stage, install, backup, ["ValviNor.exe", "a.txt", "sub/new.txt"]);
        Assert.Equal("new a.txt", File.ReadAllText(Path.Combine(install, "a.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "a.txt")));
        var journal = JsonSerializer.Deserialize<UpdateFiles.Change[]>(File.ReadAllText(Path.Combine(backup, "journal.json")))!;
        // The journal lists the executable last, after the ordinary files, even though it was
        // first in the input list.
        Assert.Equal(["a.txt", "sub/new.txt", "ValviNor.exe"], journal.Select(c => c.Name));
        UpdateFiles.Rollback(install, backup);
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "a.txt")));
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(install, "ValviNor.exe")));
        Assert.False(File.Exists(Path.Combine(install, "sub", "new.txt")));

        // A stale backup of ValviNor.exe makes its copy fail after the other files were replaced.
        string second = Path.Combine(folder, "backup-second");
        Directory.CreateDirectory(second);
        File.WriteAllText(Path.Combine(second, "ValviNor.exe"), "stale");
        // Apply fails partway through, and the assertions below show every earlier replacement was
        // undone: old contents restored and the new file removed.
        Assert.Throws<IOException>(() => UpdateFiles.Apply(stage, install, second, ["ValviNor.exe", "a.txt", "sub/new.txt"]));
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(install, "ValviNor.exe")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "a.txt")));
        Assert.False(File.Exists(Path.Combine(install, "sub", "new.txt")));

        File.WriteAllText(Path.Combine(install, "amazing.exe"), "");
        // With this file present in the install folder, Apply is expected to throw and leave a.txt
        // unchanged.
        Assert.Throws<IOException>(() => UpdateFiles.Apply(stage, install, Path.Combine(folder, "backup-game"), ["a.txt"]));
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "a.txt")));
    }
}
