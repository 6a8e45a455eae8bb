/*
 * Keeps a per-account cache of skill rows in a JSON file, split into latest, the newest row per
 * server, owner, group and skill, and pending, the rows not yet uploaded. BindAccount switches
 * account and reloads both lists from that account's file. Merge and CaptureLegacyFarmer add rows
 * and save, while Uploaded drops confirmed rows from pending. After a load or merge, the current
 * player's farmer level (job skill 4) is handed to HarvestData. The cache is exposed through
 * Shared.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValviNor;

internal sealed partial class GameSkillsData
{
    /// <summary>
    /// Zero means no account is bound, and Save writes nothing until BindAccount sets a positive
    /// id.
    /// </summary>
    private long account;
    private List<Entry> latest = [];
    private List<Entry> pending = [];

    internal static readonly GameSkillsData Shared = new();

    internal sealed record Entry(
        string Id,
        string Server,
        string Owner,
        string Group,
        int SkillId,
        decimal Level,
        long? Experience,
        long? MaxExperience,
        DateTimeOffset At,
        string Source);

    private sealed record Store(List<Entry> Latest, List<Entry> Pending);
    /// <summary>
    /// Each account id gets its own file in the phone-book folder.
    /// </summary>
    private string FileName => Path.Combine(Settings.PhoneBookFolder, $"game-skills-{account}.json");

    internal void BindAccount(long id)
    {
        // Binding the same id again keeps the in-memory lists instead of rereading the file.
        if (id <= 0 || account == id)
        {
            return;
        }

        account = id;
        // Both lists are cleared first, so a missing or broken file leaves an empty cache rather
        // than the previous account's rows.
        latest = [];
        pending = [];
        try
        {
            var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(FileName));
            if (store != null)
            {
                latest = store.Latest;
                pending = store.Pending;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }

        RestoreFarmer();
    }

    private void Save()
    {
        if (account <= 0)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Settings.PhoneBookFolder);
            // Writing to a .tmp file and then moving it over the real one keeps a half-written
            // file from replacing good data; IO failures are swallowed, so the rows then live only
            // in memory.
            File.WriteAllText(FileName + ".tmp", JsonSerializer.Serialize(new Store(latest, pending)));
            File.Move(FileName + ".tmp", FileName, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    internal void CaptureLegacyFarmer()
    {
        // Does nothing once the current player on this server already has a job skill 4 row.
        if (account <= 0 || GameAccounts.Current is not { } player
            || latest.Any(x => x.Server == player.Server && x.Owner.Equals(player.Nickname, StringComparison.OrdinalIgnoreCase)
                && x.Group == "job" && x.SkillId == 4))
        {
            return;
        }

        var profile = HarvestData.Shared.Current;
        if (profile.FarmerLevel is not { } level || profile.FarmerLevelAt is not { } at)
        {
            return;
        }

        // The id is a hash of server, nickname and the reading's time, so capturing the same
        // reading twice gives the same id.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            "legacy-farmer:" + player.Server + ":" + player.Nickname + ":" + at.ToUnixTimeMilliseconds())));
        // The older profile has no experience counts, so both are null.
        var entry = new Entry(id, player.Server, player.Nickname, "job", 4,
            level, null, null, at, "cef");
        latest.Add(entry);
        pending.Add(entry);
        Save();
    }

    internal Entry CurrentJob(int skillId) =>
        GameAccounts.Current is not { } player
            ? null
            : latest.FirstOrDefault(x => x.Server == player.Server
                && x.Owner.Equals(player.Nickname, StringComparison.OrdinalIgnoreCase)
                && x.Group == "job" && x.SkillId == skillId);

    /// <summary>
    /// At most the first 50 queued rows are returned; rows are appended, so these are the oldest.
    /// </summary>
    internal Entry[] Pending() => [.. pending.Take(50)];

    internal void Uploaded(IEnumerable<Entry> entries)
    {
        var ids = entries.Select(x => x.Id).ToHashSet();
        // Ids that are not in pending are ignored, and the file is rewritten only when something
        // was actually removed.
        if (pending.RemoveAll(x => ids.Contains(x.Id)) > 0)
        {
            Save();
        }
    }

    internal void Merge(IEnumerable<Entry> entries)
    {
        var changed = false;
        foreach (var row in entries)
        {
            var index = latest.FindIndex(x => Same(x, row));
            // An incoming row replaces the cached one only when strictly newer: with the cached At
            // at 10:00, a 10:00 row is ignored and a 10:01 row replaces it. Merge leaves pending
            // untouched.
            if (index < 0 || latest[index].At < row.At)
            {
                if (index < 0)
                {
                    latest.Add(row);
                }
                else
                {
                    latest[index] = row;
                }

                changed = true;
            }
        }

        if (changed)
        {
            Save();
        }

        RestoreFarmer();
    }

    /// <summary>
    /// Level and At are not part of a row's identity, so a newer reading of the same skill replaces
    /// the old one.
    /// </summary>
    private static bool Same(Entry a, Entry b) =>
        a.Server == b.Server && a.Owner.Equals(b.Owner, StringComparison.OrdinalIgnoreCase)
        && a.Group == b.Group && a.SkillId == b.SkillId;

    private void RestoreFarmer()
    {
        if (GameAccounts.Current is not { } player || latest
            .FirstOrDefault(x => x.Server == player.Server
                && x.Owner.Equals(player.Nickname, StringComparison.OrdinalIgnoreCase)
                && x.Group == "job" && x.SkillId == 4) is not { } row
            || row.Level is < 0 or > 30 || decimal.Truncate(row.Level) != row.Level)
        {
            return;
        }

        HarvestData.Shared.RestoreFarmerSkill(player.Server, player.Nickname, (int)row.Level, row.At);
    }
}
