using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValviNor;

/// <summary>Account-scoped fishing records with separate local identity and delivery state.</summary>
internal sealed class FishingStatistics
{
    internal static readonly FishingStatistics Shared = new();

    /// <summary>Canonical catalog entries found in the game’s fishing dictionary.</summary>
    internal static readonly string[] Species =
    {
        "Горбуша", "Калкан", "Карп", "Кефаль", "Навага", "Налим",
        "Нельма", "Окунь", "Осётр", "Рыбец", "Севрюга", "Скумбрия",
        "Сом", "Ставрида", "Стерлядь", "Судак", "Таймень", "Треска",
        "Форель", "Щука", "Язь"
    };

    /// <summary>Locally persisted catch, including the server that owns it.</summary>
    internal sealed record Catch(
        string Id, string Server, string Owner, string Species,
        double Weight, DateTimeOffset At, string Source = "live");

    /// <summary>Per-species totals for the selected local owner profile.</summary>
    internal sealed record FishTotal(
        string Species, int Count, double TotalWeight,
        double MinWeight, double MaxWeight, DateTimeOffset? LastAt);

    private long account;
    private readonly List<Catch> rows = [];
    private readonly HashSet<string> uploaded = [];
    internal string Status = "Ожидание синхронизации с БД";

    /// <summary>Increments whenever the stored rows change.</summary>
    internal int Revision { get; private set; }

    /// <summary>Raised for every retained local catch event.</summary>
    internal event Action<Catch>? Added;

    /// <summary>Binds in-memory state to the logged player and loads its stored files.</summary>
    internal void BindAccount(long id)
    {
        // Ids of zero or below are ignored. Rebinding the already bound account returns early and
        // keeps the in-memory state, so files are read only on an account switch.
        if (id <= 0 || id == account) return;
        account = id;
        rows.Clear();
        uploaded.Clear();
        cargo.Clear();
        try
        {
            // A missing or unreadable file leaves the cargo empty. Values that are not finite or
            // fall outside 0–100000 are dropped, which is the same bound SetCargoWeight enforces.
            var stored = JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(CargoPath));
            if (stored != null)
                foreach (var kv in stored)
                    if (double.IsFinite(kv.Value) && kv.Value is >= 0 and <= 100000)
                        cargo[kv.Key] = kv.Value;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        try
        {
            // The three files load independently. A corrupt catch file does not stop the
            // acknowledgement file from loading.
            rows.AddRange(JsonSerializer.Deserialize<Catch[]>(File.ReadAllText(FilePath))
                          ?? Array.Empty<Catch>());
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        try
        {
            foreach (var uploadedId in JsonSerializer.Deserialize<string[]>(File.ReadAllText(AckPath))
                                ?? Array.Empty<string>())
                uploaded.Add(uploadedId);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        Revision++;
    }

    /// <summary>Parses only completed fishing messages for the signed-in player.</summary>
    internal static (string Species, double Weight, string? Owner, string ClockTime)? Parse(string line)
    {
        // Overlong lines are rejected before any regex runs on them.
        if (line.Length > 8192) return null;
        // Brace-wrapped 6–8 digit hex tags are stripped first, so the anchored patterns below see
        // plain text.
        line = Regex.Replace(line, @"\{[a-fA-F0-9]{6,8}\}", "");
        // The [hh:mm:ss] prefix is optional. ClockTime is empty when it is absent.
        var clock = Regex.Match(line, @"^\[(\d{2}:\d{2}:\d{2})\]\s*");
        string timeText = clock.Success ? clock.Groups[1].Value : "";
        if (clock.Success) line = line[clock.Length..];
        // The third-person form captures an owner. The "Вы поймали" form does not, so Owner comes
        // back null for it.
        var match = Regex.Match(line,
            @"^(?:(?<owner>[A-Za-z][A-Za-z0-9_]{2,31}) поймал(?:а)? рыбу\s+(?<fish>.+?)\s+весом\s+(?<weight>[0-9]+(?:[.,][0-9]+)?)\s*кг|Вы поймали:\s*(?<fish>.+?)\s*\[(?<weight>[0-9]+(?:[.,][0-9]+)?)\s*кг\])\s*$");
        // A comma decimal is accepted, so "1,5" parses as 1.5. Weights must lie in (0, 10000].
        if (!match.Success ||
            !double.TryParse(match.Groups["weight"].Value.Replace(',', '.'),
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                out double weight) || weight is <= 0 or > 10000)
            return null;
        // Quotes are trimmed and ё is folded to е on both sides, so "Осетр" matches "Осётр". A
        // name outside the catalog yields null.
        string fish = match.Groups["fish"].Value.Trim().Trim('«', '»', '"').Replace('ё', 'е');
        string? canonical = Species.FirstOrDefault(x =>
            x.Replace('ё', 'е').Equals(fish, StringComparison.OrdinalIgnoreCase));
        return canonical == null ? null :
            (canonical, weight, match.Groups["owner"].Success ? match.Groups["owner"].Value : null,
                timeText);
    }

    /// <summary>Stores a completed local catch if it was not already seen for this identity.</summary>
    internal void Observe(string line, string source)
    {
        if (account <= 0) return;
        var player = GameAccounts.Current;
        if (player == null) return;
        var parsed = Parse(line);
        // A null owner counts as the player's own catch. Catches named for someone else are
        // skipped.
        if (parsed == null || (parsed.Value.Owner != null &&
                !parsed.Value.Owner.Equals(player.Nickname, StringComparison.OrdinalIgnoreCase)))
            return;

        DateTimeOffset at = DateTimeOffset.UtcNow;
        string name = GameIdentities.Resolve(player.Server, player.Nickname, at);
        // The same species and exact weight for the same server and name within 4 s is treated as
        // one catch seen through several lines.
        if (rows.Any(x => x.Server == player.Server && x.Owner.Equals(name, StringComparison.OrdinalIgnoreCase)
            && x.Species == parsed.Value.Species && x.Weight == parsed.Value.Weight
            && Math.Abs((at - x.At).TotalSeconds) < 4)) return;
        // The id depends only on the source text. Identical source text always maps to the same
        // row, across both live lines and merged rows.
        string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        if (rows.Any(x => x.Id == id)) return;
        var catchRow = new Catch(id, player.Server, name, parsed.Value.Species,
            parsed.Value.Weight, at);
        rows.Add(catchRow);
        // Rows are persisted before Revision changes and before Added fires.
        Save();
        Revision++;
        // В режиме лодки улов прибавляется к учтённому грузу, если он уже задан.
        if (BoatMode && CargoWeight(player.Server, name) is { } c)
        {
            // Cargo grows only when a value was already set. An unset cargo stays unset.
            cargo[CargoKey(player.Server, name)] = c + catchRow.Weight;
            SaveCargo();
        }
        Added?.Invoke(catchRow);
    }

    /// <summary>First unacknowledged rows; acknowledgement happens only after a confirmed upload.</summary>
    internal Catch[] Pending() => rows.Where(x => !uploaded.Contains(x.Id)).Take(50).ToArray();

    /// <summary>Marks one upload batch as accepted by the database.</summary>
    internal void Uploaded(IEnumerable<Catch> batch)
    {
        // Ids are marked even if no matching row exists. Revision is left unchanged because the
        // rows themselves did not change.
        foreach (var x in batch) uploaded.Add(x.Id);
        Save();
    }

    /// <summary>Merges server rows by identity id, preferring confirmed database rows.</summary>
    internal void Merge(IEnumerable<Catch> batch)
    {
        foreach (var x in batch)
        {
            // A server row replaces the local row with the same id. It is marked uploaded so
            // Pending never sends it back.
            int i = rows.FindIndex(y => y.Id == x.Id);
            if (i < 0) rows.Add(x);
            else rows[i] = x;
            uploaded.Add(x.Id);
        }
        Save();
        Revision++;
    }

    /// <summary>All retained rows for a server/name identity, newest first.</summary>
    internal Catch[] History(string server, string owner) =>
        rows.Where(x => x.Server == server && x.Owner.Equals(owner, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.At).ToArray();

    /// <summary>Distinct server-owner identities known locally or after a merge.</summary>
    internal (string Server, string Owner)[] Profiles() =>
        rows.Select(x => (x.Server, x.Owner)).Distinct()
            .OrderBy(x => x.Server).ThenBy(x => x.Owner).ToArray();

    /// <summary>Groups a profile’s rows by species for the weight report.</summary>
    internal static FishTotal[] Totals(IEnumerable<Catch> source) =>
        source.GroupBy(x => x.Species).Select(g => new FishTotal(
            g.Key, g.Count(), g.Sum(x => x.Weight),
            g.Min(x => x.Weight), g.Max(x => x.Weight), g.Max(x => x.At))).ToArray();

    // --- Расчёт груза (режим лодки) ---
    // Учтённый груз в килограммах, по одной записи на сервер и имя.
    private Dictionary<string, double> cargo = new();

    private string CargoPath => Path.Combine(Settings.PhoneBookFolder, $"fishing-{account}-cargo.json");
    /// <summary>
    /// Upper-casing the owner matches the case-insensitive owner comparisons elsewhere, so "Abc"
    /// and "ABC" share one cargo entry.
    /// </summary>
    private static string CargoKey(string server, string owner) => server + ":" + owner.ToUpperInvariant();

    internal static bool CollectionEnabled;

    /// <summary>Включает прибавление нового улова к учтённому грузу.</summary>
    internal static bool BoatMode;

    /// <summary>Вместимость лодки.</summary>
    internal const double BoatCapacity = 3000;

    /// <summary>Учтённый груз для сервера и имени, если он задан.</summary>
    internal double? CargoWeight(string server, string owner) =>
        cargo.TryGetValue(CargoKey(server, owner), out var kg) ? kg : null;

    /// <summary>Задаёт и сохраняет груз для текущего игрока.</summary>
    internal bool SetCargoWeight(double kg)
    {
        var player = GameAccounts.Current;
        if (account <= 0 || player == null || !double.IsFinite(kg) || kg is < 0 or > 100000) return false;
        // The key uses the resolved name, the same one Observe uses.
        cargo[CargoKey(player.Server, GameIdentities.Resolve(player.Server, player.Nickname, DateTimeOffset.UtcNow))] = kg;
        SaveCargo();
        return true;
    }

    private void SaveCargo()
    {
        try
        {
            Directory.CreateDirectory(Settings.PhoneBookFolder);
            // Writing to .tmp and then moving it means a failed write leaves the previous file
            // intact.
            File.WriteAllText(CargoPath + ".tmp", JsonSerializer.Serialize(cargo));
            File.Move(CargoPath + ".tmp", CargoPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Status = "Не удалось сохранить расчёт груза"; }
    }

    private void Save()
    {
        // With no bound account there is no file name to write to.
        if (account <= 0) return;
        try
        {
            Directory.CreateDirectory(Settings.PhoneBookFolder);
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(rows));
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
            // Rows are written before acknowledgements. If only this step fails, the stored rows
            // stay unacknowledged and reappear in Pending.
            File.WriteAllText(AckPath + ".tmp", JsonSerializer.Serialize(uploaded));
            File.Move(AckPath + ".tmp", AckPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Не удалось сохранить улов на диске";
        }
    }

    /// <summary>Moves local rows after an official name change while preserving server ownership.</summary>
    internal void RenameOwner(string server, string oldName, string newName, DateTimeOffset at)
    {
        for (int i = 0; i < rows.Count; i++)
            if (rows[i].Server == server && rows[i].Owner.Equals(oldName, StringComparison.OrdinalIgnoreCase)
                && rows[i].At <= at.AddSeconds(10))
                rows[i] = rows[i] with { Owner = newName };
        Save();
        Revision++;
    }

    private string FilePath => Path.Combine(Settings.PhoneBookFolder, $"fishing-{account}.json");
    private string AckPath => Path.Combine(Settings.PhoneBookFolder, $"fishing-{account}-ack.json");
}
