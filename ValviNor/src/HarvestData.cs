using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValviNor;

// Экономика урожая игрока. Каждая пара сервер/ник получает независимый профиль.
internal sealed class HarvestData
{
    internal static readonly string[] Ids = ["tomatoes", "cucumbers", "pumpkins", "eggplants", "corns", "potatoes", "onions", "carrots", "beets", "radish", "pepper", "cabbages", "watermelon", "garlic", "white-grape", "violet-grape", "pink-grape"];
    internal static readonly string[] Names = ["Помидоры", "Огурцы", "Тыквы", "Баклажаны", "Кукуруза", "Картофель", "Лук репчатый", "Морковь", "Свёкла", "Редиска", "Перец", "Капуста", "Арбуз", "Чеснок", "Белый виноград", "Тёмно-синий виноград", "Розовый виноград"];
    internal static readonly HarvestData Shared = new();
    internal static bool Allowed;
    internal sealed class Rule
    {
        public bool Enabled { get; set; }
        public decimal Minimum { get; set; }
        public decimal Cost { get; set; }
    }
    internal sealed class Profile
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Основной";
        public string Server { get; set; } = "";
        public string Owner { get; set; } = "";
        public int? FarmerLevel { get; set; }
        public DateTimeOffset? FarmerLevelAt { get; set; }
        public RelogHotkey SelectionHotkey { get; set; } = new();
        public RelogHotkey SaleHotkey { get; set; } = new();
        public bool Enabled { get; set; }
        public bool Select { get; set; }
        public bool Confirm { get; set; }
        public int Batch { get; set; } = 50;
        public DateTimeOffset SalesAfter { get; set; }
        public DateTimeOffset PricesAfter { get; set; }
        public int Cooldown { get; set; }
        public string Priority { get; set; } = "profit";
        public Dictionary<string, Rule> Rules { get; set; } = Defaults();
    }
    internal static Dictionary<string, Rule> Defaults()
    {
        // Both arrays are indexed in parallel with Ids, so each must hold exactly 17 values in the
        // same order.
        decimal[] buy = [4500, 4500, 11000, 9000, 7500, 4500, 9000, 4500, 6500, 4500, 6000, 6000, 9000, 6000, 5000, 5000, 5000];
        decimal[] sell = [5000, 5000, 12300, 10500, 9300, 5600, 10300, 5000, 7600, 5000, 7200, 7000, 10300, 6800, 5800, 5800, 5800];
        return Ids.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => new Rule { Enabled = true, Cost = buy[x.i], Minimum = sell[x.i] });
    }
    internal sealed record Entry(string Id, string Kind, string Server, string Owner, DateTimeOffset At, JsonElement Data);
    private sealed record Store(List<Profile> Profiles, string Active, List<Entry> Entries, List<string> Uploaded);
    internal int Revision { get; private set; }
    private long account;
    private List<Entry> entries = [];
    private HashSet<string> uploaded = [];
    // Пока аккаунт не определён, пользователь всё равно получает редактируемый
    // профиль по умолчанию.
    private readonly Profile waiting = new() { Name = "Ожидаем персонажа" };
    /// <summary>
    /// Server is upper-cased and the nickname trimmed, lower-cased and given underscores for spaces
    /// before hashing, so "Anna Lee" and " anna_lee" share one profile. Only the first 32 hex
    /// characters (128 bits) of the SHA-256 are kept.
    /// </summary>
    internal static string Scope(string server, string nickname) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(server.ToUpperInvariant() + ":" + nickname.Trim().Replace(' ', '_').ToLowerInvariant()))).Substring(0, 32).ToLowerInvariant();
    private List<Profile> profiles = [new()];
    private string active = "";
    private string currentScope = "";
    internal string Status = "Ожидаем открытие рынка или инвентаря в игре";

    internal sealed record InventoryState(string Scope, DateTimeOffset At, bool MenuOpen, bool Active, bool Ready, string Signature);
    internal InventoryState? InventoryView;
    internal DateTimeOffset LastInventoryObservedAt;
    internal int InventorySlots;
    internal int InventoryPages;

    // Событие farmerLevel может прийти позже более свежего. Уровень
    // принимается по времени события, а не по порядку доставки.
    internal void RestoreFarmerSkill(string server, string owner, int level, DateTimeOffset at)
    {
        var game = GameAccounts.Current;
        // The server must match exactly, but the nickname is compared ignoring case.
        if (game is null || game.Server != server || !game.Nickname.Equals(owner, StringComparison.OrdinalIgnoreCase)) return;
        var p = Current;
        // An event with the same timestamp as the stored level is ignored too, so the first one
        // delivered wins.
        if (p.FarmerLevelAt is { } last && last >= at) return;
        p.FarmerLevel = level;
        p.FarmerLevelAt = at;
        Save();
    }
    public HarvestData() => profiles = [new Profile()];
    internal Profile Current
    {
        get
        {
            var g = GameAccounts.Current;
            if (g is null) return waiting;
            var scope = Scope(g.Server, g.Nickname);
            var p = profiles.FirstOrDefault(x => x.Id == scope);
            if (p is null)
            {
                // Миграция старого глобального профиля в первый персонаж.
                var old = profiles.FirstOrDefault(x => x.Id == active && x.Server.Length == 0);
                // A serialize/deserialize round trip gives the migrated profile its own copies of
                // the rule dictionary and hotkeys instead of references shared with the old global
                // profile.
                p = old is null ? new Profile() : JsonSerializer.Deserialize<Profile>(JsonSerializer.Serialize(old))!;
                p.Id = scope;
                p.Server = g.Server;
                p.Owner = g.Nickname;
                p.Name = g.Server + " · " + g.Nickname;
                p.Select = p.Confirm = p.Enabled = false;
                profiles.Add(p);
                Revision++;
            }
            if (currentScope != scope)
            {
                // Новый аккаунт всегда начинается с выключенной скупки и запрета, независимо
                // от того, существовал уже его профиль или был только что создан.
                foreach (var item in profiles) item.Select = item.Confirm = item.Enabled = false;
                // A real picker row can arrive before AccountData for the next
                // account. Bind it to this account, but never to a stale
                // inventory view left from the previous one.
                LastInventoryObservedAt = default;
                currentScope = scope;
                active = scope;
                Revision++;
            }
            return p;
        }
    }
    // Скупка может включиться, когда игра ещё не сообщила сервер и ник.
    // В этом состоянии запуск невозможен, но отказ не считается ошибкой.
    internal bool CharacterReady => GameAccounts.Current is not null;
    internal Entry[] History => entries.OrderByDescending(x => x.At).ToArray();
    private string PathName => Path.Combine(Settings.PhoneBookFolder, $"harvest-{account}.json");
    internal static string Name(string id) { var i = Array.IndexOf(Ids, id); return i < 0 ? id : Names[i]; }
    /// <summary>
    /// ё and е count as the same letter, and case is ignored. An unknown name gives null, while
    /// Name returns an unknown id unchanged.
    /// </summary>
    internal static string? Crop(string name) { var i = Array.FindIndex(Names, x => x.Replace('ё', 'е').Equals(name.Trim().Replace('ё', 'е').Replace('Ё', 'Е'), StringComparison.OrdinalIgnoreCase)); return i < 0 ? null : Ids[i]; }
    internal void Save()
    {
        // Until an account is known, nothing is written and Revision does not change.
        if (account <= 0) return;
        // Writing to a .tmp file and then moving it over the target keeps the previous file intact
        // if serialization or the write fails. Only IO and access errors are caught, and Revision
        // still advances.
        try { Directory.CreateDirectory(Settings.PhoneBookFolder); File.WriteAllText(PathName + ".tmp", JsonSerializer.Serialize(new Store(profiles, active, entries, uploaded.ToList()))); File.Move(PathName + ".tmp", PathName, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Status = "Изменения пока не сохранены на диск"; }
        Revision++;
    }
    internal object? Configuration()
    {
        if (!Allowed || GameAccounts.Current is not { } game) return null;
        var p = Current;
        // This is the last inventory entry in insertion order, not the one with the latest At.
        var last = entries.LastOrDefault(x => x.Kind == "inventory" && x.Server == game.Server && x.Owner.Equals(game.Nickname, StringComparison.OrdinalIgnoreCase));
        // Batch is limited to 1..50 and cooldown to 0..3000. Rule keys outside Ids are filtered
        // out, so stale crops in saved JSON are never sent.
        return new { stock = last?.Data.GetProperty("crops"), enabled = p.Enabled, select = p.Select, confirm = p.Confirm, batch = Math.Clamp(p.Batch, 1, 50), prepare = p.Confirm, cooldown = Math.Clamp(p.Cooldown, 0, 3000), priority = p.Priority, profile = p.Id, server = game.Server, owner = game.Nickname, rules = p.Rules.Where(x => Ids.Contains(x.Key)).ToDictionary(x => x.Key, x => new { enabled = x.Value.Enabled, minimum = x.Value.Minimum, cost = x.Value.Cost }) };
    }
    private void Add(string kind, string server, string owner, DateTimeOffset at, object data, string key)
    {
        // The Id depends only on kind, server, owner and key, so a repeated key is dropped and the
        // first entry's time and data are kept.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(kind + ":" + server + ":" + owner + ":" + key)));
        if (entries.Any(x => x.Id == id)) return;
        entries.Add(new(id, kind, server, owner, at, JsonSerializer.SerializeToElement(data)));
    }
    /// <summary>
    /// Only an integer from 1 to 30 is accepted. Anything else, including a missing property, gives
    /// null.
    /// </summary>
    internal static int? Level(JsonElement data) => data.TryGetProperty("farmerLevel", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) && i is >= 1 and <= 30 ? i : null;
    /// <summary>
    /// At most 40 entries are returned, in insertion order. With pricesOnly set, only "price"
    /// entries are returned.
    /// </summary>
    internal Entry[] Pending(bool pricesOnly = false) => entries.Where(x => !uploaded.Contains(x.Id) && (!pricesOnly || x.Kind == "price")).Take(40).ToArray();
    internal void Uploaded(IEnumerable<Entry> rows)
    {
        foreach (var x in rows) uploaded.Add(x.Id);
        Save();
    }
    internal void Merge(IEnumerable<Entry> rows)
    {
        foreach (var x in rows)
        {
            var i = entries.FindIndex(y => y.Id == x.Id);
            if (i < 0) entries.Add(x);
            // Запись с тем же Id не дублируется, но заменяется, если
            // изменились владелец или данные.
            else if (entries[i].Owner != x.Owner || entries[i].Data.GetRawText() != x.Data.GetRawText()) entries[i] = x;
            // Every merged row counts as uploaded, so Pending never returns it, whether it was
            // added, replaced or unchanged.
            uploaded.Add(x.Id);
        }
        Save();
    }
    private int syncGeneration;
    /// <summary>
    /// Loads the per-licence store (profiles, entries, uploaded ids), like GameSkillsData. Non-positive ids and
    /// rebinding the same account are ignored; a missing or unreadable file leaves a fresh default profile.
    /// </summary>
    internal void BindAccount(long id)
    {
        if (id <= 0 || account == id) return;
        account = id;
        profiles = [new Profile()]; active = ""; currentScope = ""; entries = []; uploaded = [];
        try
        {
            if (JsonSerializer.Deserialize<Store>(File.ReadAllText(PathName)) is { } store)
            {
                if (store.Profiles is { Count: > 0 }) profiles = store.Profiles;
                active = store.Active ?? ""; entries = store.Entries ?? []; uploaded = [.. store.Uploaded ?? []];
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        Revision++;
    }
    private static DateTimeOffset Time(JsonElement e, string key) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.GetDouble() is > 0 and < 253402300799999 and var ms ? DateTimeOffset.FromUnixTimeMilliseconds((long)ms) : DateTimeOffset.UtcNow;
    private static string? Text(JsonElement e, string key) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static decimal? Number(JsonElement e, string key) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d) ? d : null;
    private static IEnumerable<JsonElement> Rows(JsonElement e, string key) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object) : [];
    /// <summary>The crop id of a game name ("Помидоры") or of an id; null for anything that is not a crop.</summary>
    private static string? CropId(string? crop) => crop is null ? null : Ids.Contains(crop) ? crop : Crop(crop);
    /// <summary>
    /// Takes the bridge's "harvest" object (times are Unix milliseconds): "status"; "farmerLevel" with "farmerLevelAt";
    /// "prices" [{crop, price, reduced, remaining, farmerLevel, at}]; "sales" [{id, crop, quantity, price, at}];
    /// "inventory" {crops: {crop: quantity}, slots, pages, menuOpen, active, ready, signature, at}. Crops are game names
    /// or ids; rows of anything else are dropped. Entries belong to the current account; without one only the status
    /// is taken. Saves once when something was added.
    /// </summary>
    internal void Observe(JsonElement harvest)
    {
        if (harvest.ValueKind != JsonValueKind.Object) return;
        if (Text(harvest, "status") is { Length: > 0 } status) Status = status;
        if (GameAccounts.Current is not { } game) return;
        var p = Current;
        var count = entries.Count;
        if (Level(harvest) is { } level) RestoreFarmerSkill(game.Server, game.Nickname, level, Time(harvest, "farmerLevelAt"));
        foreach (var row in Rows(harvest, "prices"))
        {
            if (CropId(Text(row, "crop")) is not { } id || Number(row, "price") is not { } price || price <= 0) continue;
            var at = Time(row, "at"); var reduced = Flag(row, "reduced");
            // Each price keeps the farmer level it was seen at: the row's, else the current one.
            Add("price", game.Server, game.Nickname, at, new { crop = id, price, reduced, remaining = (long?)Number(row, "remaining"), farmerLevel = Level(row) ?? p.FarmerLevel }, $"{id}:{at.ToUnixTimeMilliseconds()}:{price}:{reduced}");
        }
        foreach (var row in Rows(harvest, "sales"))
        {
            if (CropId(Text(row, "crop")) is not { } id || Number(row, "price") is not { } price || price <= 0 || Number(row, "quantity") is not { } quantity || quantity is <= 0 or > int.MaxValue || quantity != decimal.Truncate(quantity)) continue;
            var at = Time(row, "at");
            // The buy price set for the crop at the moment of sale; none (0) leaves the profit unknown.
            decimal? cost = p.Rules.GetValueOrDefault(id)?.Cost is { } c && c > 0 ? c : null;
            Add("sale", game.Server, game.Nickname, at, new { crop = id, quantity = (int)quantity, price, cost }, Text(row, "id") ?? $"{id}:{at.ToUnixTimeMilliseconds()}:{quantity}:{price}");
        }
        if (harvest.TryGetProperty("inventory", out var inventory) && inventory.ValueKind == JsonValueKind.Object)
        {
            var at = Time(inventory, "at");
            var ready = Flag(inventory, "ready");
            InventoryView = new(p.Id, at, Flag(inventory, "menuOpen"), Flag(inventory, "active"), ready, Text(inventory, "signature") ?? "");
            if (ready && inventory.TryGetProperty("crops", out var crops) && crops.ValueKind == JsonValueKind.Object)
            {
                if (LastInventoryObservedAt < at) LastInventoryObservedAt = at;
                InventorySlots = (int)(Number(inventory, "slots") ?? InventorySlots);
                InventoryPages = (int)(Number(inventory, "pages") ?? InventoryPages);
                var stock = new SortedDictionary<string, long>(StringComparer.Ordinal);
                foreach (var crop in crops.EnumerateObject())
                    if (CropId(crop.Name) is { } id && crop.Value.ValueKind == JsonValueKind.Number && crop.Value.TryGetInt64(out var quantity) && quantity > 0)
                        stock[id] = stock.GetValueOrDefault(id) + quantity;
                // A new entry only when the stock differs from this character's latest one; the time of an unchanged
                // stock moves on through LastInventoryObservedAt.
                var latest = History.FirstOrDefault(x => x.Kind == "inventory" && x.Server == game.Server && x.Owner.Equals(game.Nickname, StringComparison.OrdinalIgnoreCase));
                var data = JsonSerializer.SerializeToElement(new { crops = stock });
                if (latest is null || latest.Data.GetRawText() != data.GetRawText())
                    Add("inventory", game.Server, game.Nickname, at, new { crops = stock }, $"{at.ToUnixTimeMilliseconds()}:{data.GetRawText()}");
            }
        }
        if (entries.Count != count) Save();
    }
    /// <summary>
    /// Exchanges entries with the licence server through its harvest route every 30 s while this is the latest bound
    /// licence. Without the licence's harvest access only prices are sent.
    /// The sent batch counts as uploaded once the server answered, and its "rows" are merged.
    /// </summary>
    internal async Task Sync(LicenseClient license)
    {
        var generation = ++syncGeneration;
        while (generation == syncGeneration)
        {
            if (license.IsValid)
            {
                BindAccount(license.StatisticsLicenseId);
                var bound = account;
                var batch = Pending(pricesOnly: !license.HasHarvestAccess);
                try
                {
                    using var reply = await license.HarvestRequest(new { device_hash = license.DeviceHash, rows = batch }, CancellationToken.None);
                    if (generation == syncGeneration && bound == account) Apply(reply.RootElement, batch);
                }
                catch (Exception e) when (e is LicenseException or System.Net.Http.HttpRequestException or OperationCanceledException or IOException or JsonException or InvalidOperationException or KeyNotFoundException)
                {
                    Status = "Урожай не синхронизирован: " + e.Message;
                }
            }
            await Task.Delay(30_000);
        }
    }
    private static readonly JsonSerializerOptions WireOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>Marks the sent batch uploaded and merges the server's "rows" (an empty list changes nothing).</summary>
    internal void Apply(JsonElement reply, Entry[] sent)
    {
        if (sent.Length > 0) Uploaded(sent);
        var rows = reply.GetProperty("rows").Deserialize<Entry[]>(WireOptions) ?? [];
        if (rows.Length > 0) Merge(rows);
    }
    internal static bool Flag(JsonElement e, string key) => e.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;
}
