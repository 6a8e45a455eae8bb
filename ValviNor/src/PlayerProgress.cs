using System.IO;
using System.Text.Json;

namespace ValviNor;

/// Latest character money and level shared by the game watcher and overlay.
internal sealed class PlayerProgress
{
    /// <summary>
    /// Id keeps a reward from being counted twice. At is in Unix milliseconds, the same scale as
    /// BalanceAt.
    /// </summary>
    internal sealed record Earned(string Id, int Amount, long At);

    internal sealed class State
    {
        public long? Candy { get; set; }
        public string Nickname { get; set; } = "";
        public string Server { get; set; } = "";
        public long BalanceAt { get; set; }
        public bool Estimated { get; set; } = true;
        public long ObservedAt { get; set; }
        public int? Level { get; set; }
        public int? Experience { get; set; }
        public int? ExperienceRequired { get; set; }
        public List<Earned> Rewards { get; set; } = [];
        public long Goal { get; set; }
        public long GoalUpdatedAt { get; set; }
        public bool GoalIsNative { get; set; }
        public long? GoalBalanceBase { get; set; }
        public long? Balance { get; set; }
        public long? BankBalance { get; set; }
        public long? BankBaselineBalance { get; set; }
        public DateTime? BankBaselineTime { get; set; }
        public Dictionary<string, long> GoalLaunchProgress { get; set; } = [];
    }

    internal static readonly PlayerProgress Shared = new();

    internal State Value { get; private set; } = new();
    internal string Status { get; private set; } = "Ожидаем данные персонажа из игры";

    private static string FilePath => Path.Combine(Settings.Folder, "player-progress.json");

    private PlayerProgress()
    {
        // A missing, unreadable or malformed file starts from an empty State. Any other exception
        // propagates.
        try { Value = JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
    }

    /// The counter's value. Without an authoritative sample its only source is
    /// the run history. With one, rewards earned after it are added on top; the
    /// game has no negative-reward path, so it never falls below that value.
    internal long Balance => Math.Max(0, Value.Candy is { } candy
        ? candy + Value.Rewards.Where(r => r.At > Value.BalanceAt).Sum(r => (long)r.Amount)
        : RunStatistics.Shared.History.Sum(r => RunStatistics.CandyValue(r)));

    /// A balance is estimated when no authoritative value exists, when the last
    /// one was itself an estimate, or when a newer reward depends on it.
    internal bool IsEstimated => Value.Candy == null || Value.Estimated || Value.Rewards.Any(r => r.At > Value.BalanceAt);

    /// Authoritative balance, reward timeline and its observation time are one
    /// replaceable snapshot.
    internal long BalanceStamp => Math.Max(Value.BalanceAt, Value.Candy == null
        ? RunStatistics.Shared.History.Select(r => r.Finished?.ToUnixTimeMilliseconds() ?? 0).DefaultIfEmpty().Max()
        : Value.Rewards.Select(r => r.At).DefaultIfEmpty().Max());

    internal static void ModifyAndSave(Action<State> change)
    {
        change(Shared.Value);
        Shared.Save();
    }

    internal void SetGoal(long target)
    {
        // A negative target becomes 0.
        Value.Goal = Math.Clamp(target, 0, 1_000_000_000);
        Value.GoalUpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Save();
    }

    internal void Award(string id, int amount, DateTimeOffset at)
    {
        var stamp = at.ToUnixTimeMilliseconds();
        // A reward stamped at or before the authoritative balance is already inside that balance,
        // so adding it would count it twice.
        if (amount < 0 || Value.Rewards.Any(r => r.Id == id) || stamp <= Value.BalanceAt) return;
        Value.Rewards.Add(new(id, amount, stamp));
        Save();
    }

    /// Reserved for the character currently selected in the game. A second
    /// SA-MP client is a supported scenario, so reading a different nickname or
    /// server does not mix its money or goal into this character.
    internal void Observe(JsonElement data)
    {
        if (!data.TryGetProperty("nickname", out var name) ||
            !data.TryGetProperty("server", out var server) ||
            name.GetString() is not { } nickname || server.GetString() is not { } serverName ||
            string.IsNullOrWhiteSpace(nickname) || string.IsNullOrWhiteSpace(serverName)) return;

        // Once a character is bound, a different nickname or server (ignoring case) changes only
        // Status. Stored money and goal stay as they are.
        if (Value.Nickname.Length > 0 && (
            !string.Equals(Value.Nickname, nickname, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Value.Server, serverName, StringComparison.OrdinalIgnoreCase)))
        {
            Status = "В игре другой персонаж; история привязанного аккаунта сохранена";
            return;
        }

        // A difference only in letter case counts as a change, so the new spelling is saved.
        var changedAccount = Value.Nickname != nickname || Value.Server != serverName;
        Value.Nickname = nickname;
        Value.Server = serverName;

        var stamp = Long(data, "observed_at") ?? 0;
        // The sample must be strictly newer and carry all four numbers. Otherwise only the
        // identity is updated. A missing stamp reads as 0 and never passes, because ObservedAt is
        // never negative.
        if (stamp > Value.ObservedAt &&
            Long(data, "candy") is { } candy &&
            Long(data, "level") is { } level && Long(data, "experience") is { } experience &&
            Long(data, "experience_required") is { } required)
        {
            Value.Candy = candy;
            Value.BalanceAt = Value.ObservedAt = stamp;
            Value.Level = (int)level;
            Value.Experience = (int)experience;
            Value.ExperienceRequired = (int)required;
            Value.Estimated = false;
            // An authoritative balance replaces the per-run estimate; entries
            // already covered by it would otherwise be counted twice.
            Value.Rewards.RemoveAll(r => r.At <= stamp);
            // A new sample always needs saving, even for the same character.
            changedAccount = true;
        }

        Status = $"{Value.Nickname} · {Value.Server}";
        if (changedAccount) Save();
    }
    /// Neither payload can contradict the other. The balance applies to its own
    /// snapshot even when a newer account heartbeat arrived earlier.
    internal void MergeCloud(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Object) return;
        var nickname = data.TryGetProperty("nickname", out var name) ? name.GetString() ?? "" : "";
        var server = data.TryGetProperty("server", out var value) ? value.GetString() ?? "" : "";
        // A payload without a nickname skips the identity check but still merges its numbers.
        if (Value.Nickname.Length > 0 && nickname.Length > 0 &&
            (!string.Equals(Value.Nickname, nickname, StringComparison.OrdinalIgnoreCase) ||
             !string.Equals(Value.Server, server, StringComparison.OrdinalIgnoreCase))) return;
        if (nickname.Length > 0) { Value.Nickname = nickname; Value.Server = server; }
        var observedAt = Long(data, "observed_at") ?? 0;
        var balanceAt = Long(data, "balance_at") ?? 0;
        // Balance and level each have their own stamp. Either one can be newer without the other.
        if (balanceAt > Value.BalanceAt && Long(data, "candy") is { } candy)
        {
            Value.Candy = candy;
            Value.BalanceAt = balanceAt;
            // Only an explicit candy_estimated of 0 or false (as UploadProfile sends it) marks the
            // balance as authoritative. If the field is missing, the balance is treated as estimated.
            Value.Estimated = data.TryGetProperty("candy_estimated", out var flag) && flag.ValueKind == JsonValueKind.False ? false : Long(data, "candy_estimated") is not { } est || est != 0;
            Value.Rewards.RemoveAll(r => r.At <= balanceAt);
        }
        if (observedAt > Value.ObservedAt)
        {
            Value.ObservedAt = observedAt;
            // A newer observation replaces all three fields, and any field missing from it becomes
            // null.
            Value.Level = Long(data, "level") is { } l ? (int)l : null;
            Value.Experience = Long(data, "experience") is { } e ? (int)e : null;
            Value.ExperienceRequired = Long(data, "experience_required") is { } r ? (int)r : null;
        }
        // The newest goal_updated_at wins. If the goal itself is missing, the goal becomes 0.
        if ((Long(data,"goal_updated_at") ?? 0) is var goalAt && goalAt > Value.GoalUpdatedAt) { Value.Goal=Long(data,"goal") ?? 0; Value.GoalUpdatedAt=goalAt; }
        Save();
    }
    /// <summary>
    /// Returns null while the character is unbound, so no profile goes out without an identity.
    /// </summary>
    internal object? UploadProfile() =>
        Value.Nickname.Length == 0 || Value.Server.Length == 0 ? null :
        new { nickname = Value.Nickname, server = Value.Server, candy = Balance, level = Value.Level,
              experience = Value.Experience, experience_required = Value.ExperienceRequired,
              observed_at = Value.ObservedAt, balance_at = BalanceStamp,
              candy_estimated = IsEstimated };

    /// <summary>
    /// Accepts only non-negative integers up to 10^13. Strings, fractions and negative values read
    /// as absent.
    /// </summary>
    private static long? Long(JsonElement data, string key) =>
        data.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) && n is >= 0 and <= 10_000_000_000_000L ? n : null;

    /// State survives a client restart while the game keeps running.
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Settings.Folder);
            // Writing to a side file and then moving it means a write that is cut short never
            // replaces the saved file. The constructor would otherwise load a broken file as an
            // empty state.
            var path = FilePath + ".tmp";
            File.WriteAllText(path, JsonSerializer.Serialize(Value, Settings.JsonOptions));
            File.Move(path, FilePath, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
