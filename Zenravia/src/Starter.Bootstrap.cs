using System.Text.Json;
using Zenravia.Control;
using ValviNor.UpdateCore;

namespace Zenravia;

// The rest of Starter: Bootstrap's constructor, its restart request and its two self-checks.
internal sealed partial class Starter
{
    readonly string home = Lifetime.Home;
    // The update server's base address; ZENRAVIA_UPDATE_SERVER overrides it (e.g. the stand-in in stubs/).
    string updateServer = (Environment.GetEnvironmentVariable("ZENRAVIA_UPDATE_SERVER") is { Length: > 0 } server ? server : "https://downloads.example").TrimEnd('/');

    internal Starter(string root, bool preview) : this(preview)
    {
        home = root.TrimEnd(Path.DirectorySeparatorChar);
        // Under Mono, setting ShowInTaskbar after hiding to the tray recreates the window mapped; hiding it once
        // more keeps it in the tray.
        if (Type.GetType("Mono.Runtime") is not null) HandleCreated += (_, _) => { if (tray is not null) BeginInvoke(() => { Show(); Hide(); }); };
    }

    /// <summary>A newer launch asked this copy to end: it closes as FormClosing does (client, tray icon), and
    /// waits for a running update to finish first.</summary>
    internal async void RequestRestart()
    {
        while (working) await Task.Delay(100);
        Close();
    }

    /// <summary>With the update server out of reach, Run must end in its failure state: the message, «Повторить»
    /// and a fresh startup-error.txt.</summary>
    internal async Task TestDotnetOffline()
    {
        // The .invalid domain never resolves, as on a machine without network.
        updateServer = "https://offline.invalid";
        string log = Path.Combine(home, "data-next", "startup-error.txt");
        if (File.Exists(log)) File.Delete(log);
        await Run();
        bool failed = retry.Visible && status.Text.StartsWith("Не удалось", StringComparison.Ordinal) && File.Exists(log);
        await Finish("test-dotnet-offline.txt", failed ? "Проверка без сети пройдена: экран ошибки, «Повторить» и журнал на месте." : "Проверка без сети не пройдена: стартер не пришёл к экрану ошибки.");
    }

    /// <summary>Checks the files the starter relies on in its folder: the managed list from the last install (each
    /// file against its recorded hash), the client, version.json and, unless external, the python runtime.</summary>
    internal async Task TestComponents()
    {
        ShowProgress("Проверяем компоненты…");
        var problems = await Task.Run(() =>
        {
            var missing = new List<string>();
            var hashes = PortableFiles.Hashes(home);
            if (hashes.Count == 0) missing.Add("список установленных файлов");
            foreach (var file in hashes)
            {
                string path = UpdateArchive.Within(home, file.Key);
                if (!File.Exists(path) || Bootstrap.FileHash(path) != file.Value) missing.Add(file.Key);
            }
            if (!File.Exists(Path.Combine(home, "Zenravia.Next.Client.exe"))) missing.Add("Zenravia.Next.Client.exe");
            bool external = false;
            try { using var version = JsonDocument.Parse(File.ReadAllText(Path.Combine(home, "version.json"))); version.RootElement.GetProperty("version").GetString(); external = version.RootElement.TryGetProperty("dependencies_external", out var flag) && flag.ValueKind == JsonValueKind.True; }
            catch (Exception error) when (error is IOException or JsonException or KeyNotFoundException) { missing.Add("version.json"); }
            if (!external && !File.Exists(Path.Combine(home, "Runtime", "python", "python.exe"))) missing.Add("Runtime/python/python.exe");
            return missing.Distinct().ToList();
        });
        await Finish("test-components.txt", problems.Count == 0 ? "Компоненты на месте." : "Повреждены или отсутствуют: " + string.Join(", ", problems));
    }

    // Shows a self-check's result, writes it to data-next and closes the window a moment later.
    async Task Finish(string file, string result)
    {
        progress.Visible = false;
        status.Text = result;
        Directory.CreateDirectory(Path.Combine(home, "data-next"));
        File.WriteAllText(Path.Combine(home, "data-next", file), result);
        await Task.Delay(2000);
        Close();
    }
}
