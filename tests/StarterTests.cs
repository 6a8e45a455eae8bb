/*
 * Runs the starter's update pipeline on temporary folders. Publish writes the given files, builds
 * a signed release with Release.Build and returns the envelope and a zip path. Update verifies the
 * envelope against public.pem from the starter assembly, then validates the archive, extracts it
 * into a ".zenravia-" job folder inside the app root and installs from there, always deleting the
 * job folder. Tests check the managed list and hashes, rollback with its marker file, refusal of
 * links in job folders, and the Lifetime link set up through ZENRAVIA_NEXT_OWNER. The extern alias
 * keeps the starter assembly's types apart from the client's.
 */
extern alias starter;
using System.Diagnostics;
using starter::Zenravia;
using starter::Zenravia.Control;
using UpdateServerStandIn;
using ValviNor.UpdateCore;

// The starter's update jobs as Starter.Run joins them (verify with the embedded key, validate, extract, install),
// fed by the update server stand-in's signed releases; and the Lifetime link between starter and client.
public sealed class StarterTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("starter-").FullName;
    /// <summary>
    /// CreateDirectory returns the existing folder, so every read of Root yields app and creates it
    /// the first time.
    /// </summary>
    string Root => Directory.CreateDirectory(Path.Combine(folder, "app")).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    static string PublicKey()
    {
        using var reader = new StreamReader(typeof(PortableFiles).Assembly.GetManifestResourceStream("public.pem")!);
        return reader.ReadToEnd();
    }

    (string Envelope, string Archive) Publish(string version, params (string Name, string Text)[] files)
    {
        // The Guid suffix keeps release folders apart even when a version is published twice.
        string release = Path.Combine(folder, "release-" + version + "-" + Guid.NewGuid().ToString("N"));
        foreach (var (name, text) in files) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(release, name))!); File.WriteAllText(Path.Combine(release, name), text); }
        var (bytes, envelope) = Release.Build(release, version);
        File.WriteAllBytes(release + ".zip", bytes);
        return (envelope, release + ".zip");
    }

    // Run's update steps from the verified manifest to the installed files.
    void Update(string root, (string Envelope, string Archive) release)
    {
        var manifest = UpdateManifest.Verify(release.Envelope, PublicKey());
        string job = Path.Combine(root, ".zenravia-" + Guid.NewGuid().ToString("N"));
        // Validate runs before Extract and returns the entries that Install later writes.
        var entries = UpdateArchive.Validate(release.Archive, manifest);
        UpdateArchive.Extract(release.Archive, job, manifest);
        // The job folder is deleted even when Install throws, which the rollback test relies on.
        try { PortableFiles.Install(job, root, entries); }
        finally { Directory.Delete(job, true); }
    }

    string Read(string name) => File.ReadAllText(Path.Combine(Root, name));

    [Fact]
    public void First_install_writes_the_signed_release_and_the_managed_list()
    {
        Assert.Empty(PortableFiles.Managed(Root));
        var release = Publish("1.0.0", ("Zenravia.Next.Client.exe", "client 1"), ("Data/a.txt", "a"));
        Update(Root, release);
        // version.json is managed too; ordinal ordering makes the comparison independent of
        // listing order.
        Assert.Equal(["Data/a.txt", "Zenravia.Next.Client.exe", "version.json"], PortableFiles.Managed(Root).Order(StringComparer.Ordinal));
        Assert.Equal(("client 1", "a"), (Read("Zenravia.Next.Client.exe"), Read("Data/a.txt")));
        // The stored hash equals the starter's own Bootstrap.FileHash of the installed file.
        Assert.Equal(starter::Bootstrap.FileHash(Path.Combine(Root, "Data", "a.txt")), PortableFiles.Hashes(Root)["Data/a.txt"]);
        Assert.False(File.Exists(Path.Combine(Root, "data-next", "install-incomplete.json")));
        Assert.Empty(Directory.GetDirectories(Root, ".zenravia-*"));
        // A second start finds this version installed: not newer than version.json, so nothing is downloaded.
        Assert.False(UpdateManifest.Verify(release.Envelope, PublicKey()).IsNewerThan("1.0.0"));
    }

    [Fact]
    public void A_newer_release_replaces_the_files_and_a_failed_install_rolls_back()
    {
        Update(Root, Publish("1.0.0", ("Zenravia.Next.Client.exe", "client 1")));
        var newer = Publish("1.1.0", ("Zenravia.Next.Client.exe", "client 2"), ("Data/b.txt", "b"));
        Assert.True(UpdateManifest.Verify(newer.Envelope, PublicKey()).IsNewerThan("1.0.0"));
        Update(Root, newer);
        Assert.Equal(("client 2", "b"), (Read("Zenravia.Next.Client.exe"), Read("Data/b.txt")));
        // version.json is the archive's last entry; a link in its place fails the install after the other files.
        string version = Path.Combine(Root, "version.json"), saved = Path.Combine(folder, "version.json");
        File.Move(version, saved);
        // The link that takes version.json's place points outside the app root.
        File.CreateSymbolicLink(version, saved);
        Assert.Throws<IOException>(() => Update(Root, Publish("1.2.0", ("Zenravia.Next.Client.exe", "client 3"), ("Data/b.txt", "b3"), ("Data/c.txt", "c"))));
        // After the failure the earlier files are back and the new c.txt is gone.
        Assert.Equal(("client 2", "b", false), (Read("Zenravia.Next.Client.exe"), Read("Data/b.txt"), File.Exists(Path.Combine(Root, "Data", "c.txt"))));
        Assert.Contains("1.1.0", Read("version.json"));
        // Still the three files of 1.1.0: the client, Data/b.txt and version.json.
        Assert.Equal(3, PortableFiles.Managed(Root).Length);
        // The marker stays after the failed install.
        Assert.True(File.Exists(Path.Combine(Root, "data-next", "install-incomplete.json")));
    }

    [Fact]
    public void Leftover_job_folders_with_links_are_refused()
    {
        string job = Directory.CreateDirectory(Path.Combine(Root, ".zenravia-old", "Runtime")).FullName;
        File.WriteAllText(Path.Combine(job, "a.txt"), "a");
        // Passes while the job folder holds only plain files; the link added next makes the same
        // call throw.
        PortableFiles.NoLinks(Path.Combine(Root, ".zenravia-old"));
        Directory.CreateSymbolicLink(Path.Combine(job, "outside"), folder);
        Assert.Throws<IOException>(() => PortableFiles.NoLinks(Path.Combine(Root, ".zenravia-old")));
    }

    [Fact]
    public async Task Lifetime_launches_the_client_and_watches_its_owner()
    {
        const string owner = "ZENRAVIA_NEXT_OWNER";
        // With the variable unset Connect finds no owner and returns null.
        Environment.SetEnvironmentVariable(owner, null);
        Assert.Null(Lifetime.Connect());
        var exited = new TaskCompletionSource();
        // /bin/true exits at once with code 0; the callback and the done task both must complete.
        var (client, done) = await Lifetime.Launch("/bin/true", () => exited.TrySetResult());
        await Task.WhenAll(exited.Task, done).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(0, client.ExitCode);
        // A short-lived process serves as owner, its id passed through the variable.
        using var starter = Process.Start("sleep", "1");
        try
        {
            Environment.SetEnvironmentVariable(owner, starter.Id.ToString());
            var link = Lifetime.Connect();
            Assert.Equal(starter.Id, link!.Id);
            int lost = 0;
            Lifetime.Watch(link, () => Interlocked.Increment(ref lost));
            Assert.Equal(0, lost);
            await starter.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            // Polls up to four seconds for the callback, then waits 600 ms more to show it fires
            // only once.
            for (int wait = 0; wait < 40 && lost == 0; wait++) await Task.Delay(100);
            await Task.Delay(600);
            Assert.Equal(1, lost);
        }
        finally { Environment.SetEnvironmentVariable(owner, null); }
    }
}
