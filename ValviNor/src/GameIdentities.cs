/*
 * Keeps a list of server-sent character renames that persists to game-identities.json in the phone
 * book folder, plus number masks held only in memory. The static constructor loads the list once.
 * Merge reads the "identities" object of a server response, passes each rename to Apply and stores
 * valid masks. Apply drops duplicates, pushes the rename to the phone book, dialogs, history,
 * fishing statistics and accounts, then rewrites the file. Resolve follows a chain of stored
 * renames forward in time.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValviNor;

/// <summary>Серверные переименования персонажей и маски номеров, сохраняемые локально.</summary>
internal static class GameIdentities
{
    internal sealed record Rename(string Server, string OldName, string NewName, DateTimeOffset At, string? Mask = null);

    /// <summary>
    /// Renames in arrival order; Resolve sorts by At itself, so insertion order does not matter.
    /// </summary>
    static readonly List<Rename> changes = new();
    /// <summary>
    /// Mirrors changes by Key so that a rename arriving twice is applied only once.
    /// </summary>
    static readonly HashSet<string> keys = new();
    /// <summary>
    /// Keyed "server:nickname", ignoring case; a later mask for the same key replaces the earlier
    /// one.
    /// </summary>
    static readonly Dictionary<string, string> masks = new(StringComparer.OrdinalIgnoreCase);

    static string FilePath => Path.Combine(Settings.PhoneBookFolder, "game-identities.json");

    static GameIdentities()
    {
        try
        {
            // A missing, unreadable or malformed file is swallowed below and leaves the list
            // empty; a JSON null also gives an empty list.
            changes.AddRange(JsonSerializer.Deserialize<Rename[]>(File.ReadAllText(FilePath)) ?? Array.Empty<Rename>());
            foreach (var r in changes)
                keys.Add(Key(r));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Server is compared as written, names in lower case and time to the millisecond, so renames
    /// differing only in name case count as duplicates.
    /// </summary>
    static string Key(Rename r) => $"{r.Server}:{r.OldName.ToLowerInvariant()}:{r.NewName.ToLowerInvariant()}:{r.At.ToUnixTimeMilliseconds()}";

    /// <summary>Прослеживает переименования персонажа на сервере, случившиеся не раньше указанного момента, и возвращает актуальное имя.</summary>
    internal static string Resolve(string server, string name, DateTimeOffset at)
    {
        // Example: A→B at t1 and B→C at t2, with t2 ≥ t1; Resolve("A", t0 ≤ t1) gives B, moves at
        // to t1, then matches B→C and returns C.
        foreach (var r in changes.OrderBy(x => x.At))
            if (r.Server == server && r.At >= at && r.OldName.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                name = r.NewName;
                at = r.At;
            }

        return name;
    }

    /// <summary>Маска номера персонажа на сервере, если сервер её прислал.</summary>
    internal static string? Mask(string server, string name) => masks.GetValueOrDefault(server + ":" + name);

    /// <summary>Применяет только действительные игровые имена, сохраняя независимость от других серверов.</summary>
    internal static void Apply(Rename row)
    {
        // keys.Add runs last, so a row rejected by the earlier checks leaves no key and can still
        // be applied later.
        if (!PhoneBook.Servers.Contains(row.Server) || !PhoneBook.KnownNickname(row.OldName) || !PhoneBook.KnownNickname(row.NewName) || !keys.Add(Key(row)))
            return;

        changes.Add(row);
        PhoneBook.Shared.Rename(row.Server, row.OldName, row.NewName, row.At);
        SmsDialogs.Shared.RenameOwner(row.Server, row.OldName, row.NewName, row.At);
        GameHistory.Shared.RenameOwner(row.Server, row.OldName, row.NewName, row.At);
        FishingStatistics.Shared.RenameOwner(row.Server, row.OldName, row.NewName, row.At);
        GameAccounts.Rename(row.Server, row.OldName, row.NewName);

        try
        {
            Directory.CreateDirectory(Settings.PhoneBookFolder);
            // Writing a .tmp file and moving it over the target replaces the file whole; on
            // failure the in-memory changes still stand.
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(changes));
            File.Move(FilePath + ".tmp", FilePath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Применяет переименования и маски из ответа сервера.</summary>
    internal static void Merge(JsonElement response, string server)
    {
        if (!response.TryGetProperty("identities", out var identities))
            return;

        if (identities.TryGetProperty("renames", out var renames))
            foreach (var r in JsonSerializer.Deserialize<Rename[]>(renames, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? Array.Empty<Rename>())
                Apply(r);
        if (identities.TryGetProperty("masks", out var maskRows))
            foreach (var row in maskRows.EnumerateArray())
            {
                var name = row.GetProperty("nickname").GetString() ?? "";
                var mask = row.GetProperty("mask").GetString() ?? "";
                // Only a mask of 1 to 15 decimal digits is kept: "5551234" is stored, "555-12" is
                // skipped.
                if (PhoneBook.KnownNickname(name) && Regex.IsMatch(mask, @"^\d{1,15}$"))
                    masks[server + ":" + name] = mask;
            }
    }
}
