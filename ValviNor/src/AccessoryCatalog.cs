/*
 * Keeps a set of accessory model ids, seeded from an embedded JSON integer array and replaceable
 * by ids parsed from the game's web UI script chunks. Observe asks GameInstallation about the
 * process; once Root is non-null, it scans the "chunk-*.js" files under amazing_cef/sites/main.
 * The first chunk that parses to a non-empty list replaces the set. ParseType8Catalog finds the
 * array variable that the ACCESSORY branch maps over, then walks brackets to that array's end.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValviNor;

internal static class AccessoryCatalog
{
    private static readonly HashSet<int> models = LoadEmbedded();
    private static string? loadedPath;

    private static HashSet<int> LoadEmbedded()
    {
        using var stream = typeof(AccessoryCatalog).Assembly.GetManifestResourceStream("ValviNor.accessory-models.json");
        // A missing resource or a null deserialization result gives an empty set instead of an
        // exception.
        return stream == null ? [] : [.. JsonSerializer.Deserialize<int[]>(stream) ?? []];
    }
    internal static bool Contains(int id) => models.Contains(id);
    internal static int[] Models() => [.. models];
    internal static void Observe(int pid)
    {
        GameInstallation.Observe(pid);
        var root = GameInstallation.Root;
        if (root == null)
        {
            return;
        }
        var directory = Path.Combine(root, "amazing_cef", "sites", "main");
        // loadedPath is set only after a successful parse, so a directory with no usable chunk is
        // rescanned on every call.
        if (loadedPath == directory)
        {
            return;
        }
        try
        {
            foreach (var file in Directory.EnumerateFiles(directory, "chunk-*.js"))
            {
                var parsed = ParseType8Catalog(File.ReadAllText(file));
                if (parsed.Length == 0)
                {
                    continue;
                }
                // The set is cleared only once a non-empty list exists, so a scan that finds
                // nothing keeps the previous ids.
                models.Clear();
                foreach (var id in parsed)
                {
                    models.Add(id);
                }
                loadedPath = directory;
                break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    internal static int[] ParseType8Catalog(string text)
    {
        var assign = Regex.Match(text, @"if\(\w+==\w+\.ACCESSORY\)\{let \w+=(\w+)\.map\(");
        if (!assign.Success) return [];
        var name = Regex.Escape(assign.Groups[1].Value);
        var start = Regex.Match(text, @"\bvar\s+" + name + @"=\[");
        if (!start.Success) return [];
        // open is the index of the '[' that ends the matched "var name=[" text.
        var open = start.Index + start.Length - 1;
        var depth = 0;
        var close = -1;
        var quote = '\0';
        var escaped = false;
        // Brackets inside quoted strings are ignored, and an escaped quote does not close a
        // string. In var a=[{id:3,n:"]"}], the quoted ']' is skipped and close lands on the final
        // ']'.
        for (var i = open; i < text.Length; i++)
        {
            var ch = text[i];
            if (quote != '\0')
            {
                if (escaped) escaped = false;
                else if (ch == '\\') escaped = true;
                else if (ch == quote) quote = '\0';
                continue;
            }
            if (ch is '"' or '\'' or '`') { quote = ch; continue; }
            if (ch == '[') depth++;
            else if (ch == ']' && --depth == 0) { close = i; break; }
        }
        // Returns the distinct ids above 0 and below 65536. For "id:0,id:7,id:7,id:70000" the
        // result is [7].
        return close < 0 ? [] : [.. Regex.Matches(text[open..(close + 1)], @"\bid:(\d+)").Select(m => int.Parse(m.Groups[1].Value)).Where(id => id is > 0 and < 65536).Distinct()];
    }
}
