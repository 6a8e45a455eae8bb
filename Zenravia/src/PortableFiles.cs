using System.Text.Json;
using ValviNor.UpdateCore;

namespace Zenravia;

/// <summary>The files the starter installs into its folder, and the list of them kept in data-next.</summary>
internal static class PortableFiles
{
    // Relative name → SHA-256 (Bootstrap.FileHash) of each file the last install wrote.
    static string List(string root) => Path.Combine(root, "data-next", "managed-files.json");

    /// <summary>Throws when path, or anything under it, is a reparse point or symbolic link.</summary>
    internal static void NoLinks(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Временная папка обновления содержит ссылку: " + path);
        if (Directory.Exists(path)) foreach (string entry in Directory.EnumerateFileSystemEntries(path)) NoLinks(entry);
    }

    internal static Dictionary<string, string> Hashes(string root) =>
        File.Exists(List(root)) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(List(root)))! : new();

    /// <summary>The relative names the last install wrote; empty when none.</summary>
    internal static string[] Managed(string root) => Hashes(root).Keys.ToArray();

    /// <summary>Installs the staged files of job into root. UpdateFiles.Apply backs up what it replaces and rolls
    /// back on failure; install-incomplete.json stays behind if the install does not finish.</summary>
    internal static void Install(string job, string root, IReadOnlyList<string> entries)
    {
        string marker = Path.Combine(root, "data-next", "install-incomplete.json"), backup = job + ".backup";
        Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        File.WriteAllText(marker, JsonSerializer.Serialize(entries));
        UpdateFiles.Apply(job, root, backup, entries);
        File.WriteAllText(List(root), JsonSerializer.Serialize(entries.ToDictionary(name => name, name => Bootstrap.FileHash(UpdateArchive.Within(root, name)))));
        File.Delete(marker);
        if (Directory.Exists(backup)) Directory.Delete(backup, true);
    }
}
