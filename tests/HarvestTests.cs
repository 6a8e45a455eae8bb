/*
 * These tests drive the harvest module end to end through the shared HarvestData singleton. Each
 * test binds a fresh licence account and reports a character, then feeds bridge-style JSON through
 * Observe. It then checks what the editors, stores, timelines, groupings and totals read back.
 * Every test instance points Settings.SharedFolder at its own temp folder and switches the current
 * culture to ru-RU, so number parsing and formatting follow Russian grouping and a decimal comma.
 * Dispose restores the culture and deletes the folder.
 */
using System.Globalization;
using System.Text.Json;
using ValviNor.HarvestOriginal.Services;

namespace ValviNor.Tests;

/// <summary>The harvest module's jobs through HarvestData, its Services and the bridge JSON it takes (ru-RU).</summary>
public sealed class HarvestTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps each test's files apart, and Dispose removes the folder again.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "harvest-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initialisers run before the constructor body, so this captures the culture in force
    /// before ru-RU is set, for Dispose to restore.
    /// </summary>
    private readonly CultureInfo culture = CultureInfo.CurrentCulture;
    /// <summary>
    /// Seeded from the clock and pre-incremented on each use, so every bound account id is new and
    /// its store file does not exist yet.
    /// </summary>
    private static long nextAccount = DateTime.UtcNow.Ticks;
    /// <summary>
    /// Static, so all tests share one reference instant; times built from it stay consistent within
    /// a run.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    public HarvestTests()
    {
        // Settings.SharedFolder is static, so the last constructed instance decides where every
        // store reads and writes.
        Settings.SharedFolder = folder;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("ru-RU");
    }

    public void Dispose()
    {
        CultureInfo.CurrentCulture = culture;
        // Directory.Delete throws DirectoryNotFoundException, an IOException, when nothing was
        // ever written, so a missing folder is ignored.
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// Clone detaches the element from its JsonDocument, so the value stays usable after the
    /// document goes away.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();
    private static long Ms(DateTimeOffset at) => at.ToUnixTimeMilliseconds();

    /// <summary>The game reports this character now (as the bridge's "account" object does).</summary>
    private static void Play(string server, string nickname) =>
        GameAccounts.Observe(Json($$"""{"game_identity_at":{{Ms(DateTimeOffset.UtcNow)}},"nickname":"{{nickname}}","server":"{{server}}"}"""));

    /// <summary>A new licence account: HarvestData starts from its (missing) store under the temp folder.</summary>
    private static HarvestData Fresh(string server = "RED", string nickname = "Anna_Lee")
    {
        // The account must be bound before the character is reported, so that character's profile
        // is created in the new, empty store.
        HarvestData.Shared.BindAccount(++nextAccount);
        Play(server, nickname);
        return HarvestData.Shared;
    }

    [Fact]
    public void Crops_EditorsNormaliseAndOnlyValidRulesAreSaved()
    {
        var data = Fresh();
        var store = new ProfileStore();
        var tomato = new CropEditor(CropCatalog.All[0], store.Active.Settings.Crops["tomatoes"]);
        var changes = 0;
        tomato.Changed += () => changes++;
        // Leading zeros are dropped and the digits come back grouped in thousands.
        tomato.BuyText = "0012345";
        // A no-break space as group separator and a comma as decimal point parse as 15000.5 under
        // ru-RU.
        tomato.SaleText = "15\u00A0000,5";
        Assert.Equal(("12 345", "15 000,5", false), (tomato.BuyText, tomato.SaleText, tomato.HasError));
        store.UpdateSettings(s => s.Crops["tomatoes"] = tomato.ToRule());
        // The saved rule's buy price shows up as the profile's Cost and its sale price as Minimum.
        Assert.Equal((12345m, 15000.5m), (data.Current.Rules["tomatoes"].Cost, data.Current.Rules["tomatoes"].Minimum));

        // Bad input shows an error naming the crop; the rule keeps the last valid price.
        tomato.SaleText = "дорого";
        // A fractional limit is refused, because the limit must be a whole number of items.
        tomato.LimitText = "2,5";
        Assert.True(tomato.HasError);
        Assert.Contains("Помидоры", tomato.Error);
        Assert.Contains("не число. Лимит — целое число штук.", tomato.Error);
        // While text is invalid, ToRule keeps the last price that parsed.
        Assert.Equal(15000.5m, tomato.ToRule().SalePrice);
        tomato.SaleText = "16000"; tomato.LimitText = "";
        Assert.False(tomato.HasError);
        // Every assignment raises Changed once, valid or not: Buy, Sale, the bad Sale, the bad
        // Limit, Sale 16000 and the empty Limit give 6.
        Assert.Equal(6, changes);

        // A bad value or an unknown crop saves nothing, not even the valid part of the edit.
        Assert.Throws<ArgumentException>(() => store.UpdateSettings(s => { s.Crops["cucumbers"].BuyPrice = 1; s.Crops["tomatoes"].SalePrice = -1; }));
        // An unknown crop key is rejected.
        Assert.Throws<ArgumentException>(() => store.UpdateSettings(s => s.Crops["apples"] = new CropRule()));
        // A price as small as 0.001 is refused as well, although 15000.5 was accepted above.
        Assert.Throws<ArgumentException>(() => store.UpdateSettings(s => s.Crops["pumpkins"].BuyPrice = 0.001m));
        // Cucumbers keep the default 4500, so the buy price of 1 in the failed edit above was not
        // saved with it.
        Assert.Equal(4500m, data.Current.Rules["cucumbers"].Cost);

        // Disable all, then enable all, as the workspace buttons do.
        store.UpdateSettings(s => { foreach (var rule in s.Crops.Values) rule.Enabled = false; });
        Assert.All(data.Current.Rules.Values, rule => Assert.False(rule.Enabled));
        var enabled = 0;
        // One editor per catalog crop, each seeded from the saved, now all-disabled settings.
        var editors = CropCatalog.All.Select(d => new CropEditor(d, store.Active.Settings.Crops[d.Id])).ToList();
        // The handler is attached before Enabled flips, so each change from false to true is
        // counted.
        editors.ForEach(e => { e.EnabledChanged += () => enabled++; e.Enabled = true; });
        store.UpdateSettings(s => { foreach (var e in editors) s.Crops[e.Definition.Id].Enabled = e.Enabled; });
        // Each of the 17 catalog crops raised EnabledChanged once.
        Assert.Equal(17, enabled);
        Assert.All(data.Current.Rules.Values, rule => Assert.True(rule.Enabled));
        // Assert.Equal compares the sequences in order, so the ids must match the catalog order
        // with no duplicates.
        Assert.Equal(HarvestData.Ids, CropCatalog.All.Select(c => c.Id).Distinct());
    }

    [Fact]
    public void PriceAnalytics_TimelineMedianBandsAndThreshold()
    {
        var data = Fresh();
        // Start of the current UTC hour, used as the timestamp of the newest prices.
        var hour = new DateTimeOffset(Now.UtcDateTime.Date.AddHours(Now.UtcDateTime.Hour), TimeSpan.Zero);
        // Two prices in the current hour (the hour keeps its maximum), one an hour ago, a reduced one, one of
        // another farmer level and one of something that is not a crop.
        data.Observe(Json($$"""
            {"farmerLevel":10,"farmerLevelAt":{{Ms(hour)}},"prices":[
              {"crop":"Помидоры","price":5000,"reduced":false,"at":{{Ms(hour)}}},
              {"crop":"tomatoes","price":5400,"reduced":false,"remaining":3,"at":{{Ms(hour)}}},
              {"crop":"Помидоры","price":4800,"reduced":false,"at":{{Ms(hour.AddHours(-1))}}},
              {"crop":"Помидоры","price":100,"reduced":true,"at":{{Ms(hour.AddHours(-2))}}},
              {"crop":"Помидоры","price":9000,"reduced":false,"farmerLevel":20,"at":{{Ms(hour.AddHours(-3))}}},
              {"crop":"apples","price":700,"reduced":false,"at":{{Ms(hour)}}}]}
            """));
        // A new store reads what HarvestData just observed.
        var history = new PriceHistoryStore();
        var samples = history.Observations.Where(o => o.CropId == "tomatoes").ToList();
        // Of the six prices, 5000 loses to 5400 in the same hour. The reduced 100, the level-20
        // reading and apples are dropped, so only 5400 and 4800 remain.
        Assert.Equal([5400m, 4800m], samples.OrderByDescending(o => o.HourUtc).Select(o => o.Price));
        Assert.Equal("Фермер · уровень 10", history.LevelCaption);

        // Range 0 gives 24 hourly slots; the last starts at the current hour and holds 5400.
        var day = PriceTimeline.Build(samples, 0, Now);
        Assert.Equal((24, hour, 5400m), (day.Count, day[^1].Start, day[^1].Price!.Value));
        // Both samples fall inside the last 24 hours.
        Assert.Equal(2, day.Sum(s => s.Count));
        // Range 1 gives 7 slots and range 2 gives 30, and both samples still fall inside the week.
        var week = PriceTimeline.Build(samples, 1, Now);
        Assert.Equal((7, 2), (week.Count, week.Sum(s => s.Count)));
        Assert.Equal(30, PriceTimeline.Build(samples, 2, Now).Count);
        // ForDay takes a local date and indexes its 24 slots by local hour.
        var picked = PriceTimeline.ForDay(samples, hour.LocalDateTime.Date, Now);
        Assert.Equal((24, 5400m), (picked.Count, picked[hour.LocalDateTime.Hour].High!.Value));

        // An empty list gives a median of 0 rather than an error.
        Assert.Equal(0m, PriceDistribution.Median([]));
        // With two samples the median is their mean: (5400 + 4800) / 2 = 5100.
        Assert.Equal(5100m, PriceDistribution.Median(samples));
        // Ten copies priced 1000, 1100 … 1900.
        var many = Enumerable.Range(0, 10).Select(i => samples[0] with { Price = 1000 + i * 100 }).ToList();
        var bands = PriceDistribution.Bands(many, 1500);
        // The ten prices fall into 8 bands; 1500 through 1900 are the 5 at or above the threshold.
        Assert.Equal((8, 10, 5), (bands.Count, bands.Sum(b => b.Count), bands.Sum(b => b.AtOrAboveThreshold)));
        // Bands run from high to low: the first tops out at 1900 and the last starts at 1000.
        Assert.Equal((1900m, 1000m), (bands[0].Upper, bands[^1].Lower));
        Assert.Equal(1.0, bands.Sum(b => b.Share), 6);
        // With only two distinct prices, each gets its own band, highest first.
        Assert.Equal([5400m, 4800m], PriceDistribution.Bands(samples, 5000).Select(b => b.Lower));

        // The threshold box: grouped text in, a checked price out; the gain over the buy price.
        Assert.Equal("1 234 567,5", PriceMath.FormatCurrency(1234567.5m));
        // A narrow no-break space is also accepted as a group separator.
        Assert.Equal(1234567m, PriceMath.Currency(PriceMath.Parse("1\u202F234 567")));
        Assert.Throws<ArgumentException>(() => PriceMath.Parse("12a"));
        // Parse accepts "-5", but Currency refuses a negative price.
        Assert.Throws<ArgumentException>(() => PriceMath.Currency(PriceMath.Parse("-5")));
        // The gain is a percentage of the buy price: (5400 − 4500) / 4500 × 100 = 20.
        Assert.Equal((decimal?)20m, PriceMath.Difference(4500, 5400));
        // A zero buy price yields null instead of dividing by zero.
        Assert.Null(PriceMath.Difference(0, 5400));
    }

    [Fact]
    public void Inventory_FromBridgeStateAndReasonWithoutAccess()
    {
        var data = Fresh();
        // Rounding through Unix milliseconds lets the expected time equal the parsed ObservedAt
        // exactly.
        var at = DateTimeOffset.FromUnixTimeMilliseconds(Ms(Now));
        // A reading that is not ready produces no snapshot, though the view still reports Ready as
        // false.
        data.Observe(Json($$"""{"inventory":{"ready":false,"menuOpen":true,"at":{{Ms(at)}},"crops":{"Морковь":9} } }"""));
        Assert.Null(BridgeData.Inventory());
        Assert.False(data.InventoryView!.Ready);
        data.Observe(Json($$"""{"inventory":{"ready":true,"menuOpen":true,"active":true,"signature":"s1","slots":40,"pages":2,"at":{{Ms(at)}},"crops":{"Помидоры":5,"Тёмно-синий виноград":2,"carrots":0,"apples":3} } }"""));
        // A second ready reading with the same signature updates the first: time and quantities
        // change, while Slots and Pages, absent here, keep 40 and 2.
        data.Observe(Json($$"""{"inventory":{"ready":true,"signature":"s1","at":{{Ms(at.AddSeconds(5))}},"crops":{"tomatoes":5,"violet-grape":2} } }"""));
        var snapshot = BridgeData.Inventory()!;
        // The zero-quantity carrots and the non-crop apples are left out.
        Assert.Equal([("tomatoes", 5L), ("violet-grape", 2L)], snapshot.Crops.Select(c => (c.Id, c.Quantity)));
        // Total sums the kept quantities: 5 + 2 = 7.
        Assert.Equal((at.AddSeconds(5), 40, 2, 7L), (snapshot.ObservedAt, snapshot.Slots, snapshot.Pages, snapshot.Total));
        // Two ready readings with one signature leave a single inventory history entry.
        Assert.Single(data.History, x => x.Kind == "inventory");
        Assert.Equal((data.Current.Id, true), (data.InventoryView!.Scope, data.InventoryView.Ready));
        Assert.Equal("5 шт.", snapshot.Crops[0].QuantityText);
        // The snapshot is also stored in the active profile's settings.
        Assert.Equal(7L, new ProfileStore().Active.Settings.Inventory!.Crops.Values.Sum());

        // Without the licence's harvest access the read is refused with the reason.
        HarvestData.Allowed = false;
        // The async capture is run synchronously so Assert.Throws can catch the refusal.
        var refused = Assert.Throws<InvalidOperationException>(() => new InventoryCaptureService().CaptureAsync(CancellationToken.None).GetAwaiter().GetResult());
        Assert.Contains("Войдите персонажем", refused.Message);
        // Without access no configuration is handed out either.
        Assert.Null(data.Configuration());
    }

    [Fact]
    public void Sales_RecordsGroupsAndProfitTotals()
    {
        var data = Fresh();
        // A zero buy price makes the potato profit unknown rather than zero.
        data.Current.Rules["potatoes"].Cost = 0;
        var now = DateTimeOffset.Now;
        // Start of the current local hour, so these sales count as today and this month.
        var hour = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, 0, 0, now.Offset);
        var old = hour.AddMonths(-2);
        data.Observe(Json($$"""
            {"sales":[
              {"id":"a","crop":"Помидоры","quantity":10,"price":5200,"at":{{Ms(hour)}}},
              {"id":"a","crop":"Помидоры","quantity":10,"price":5200,"at":{{Ms(hour)}}},
              {"id":"b","crop":"Помидоры","quantity":5,"price":5200,"at":{{Ms(hour)}}},
              {"id":"c","crop":"Картофель","quantity":3,"price":6000,"at":{{Ms(hour)}}},
              {"id":"d","crop":"Огурцы","quantity":2,"price":4000,"at":{{Ms(old)}}},
              {"id":"e","crop":"apples","quantity":1,"price":10,"at":{{Ms(hour)}}}]}
            """));
        var records = new SaleHistoryStore().Records;
        // The repeated id "a" collapses to one record and apples are dropped, leaving a, b, c and
        // d.
        Assert.Equal(4, records.Count);
        Assert.Equal((decimal?)null, records.Single(r => r.CropId == "potatoes").Profit);
        Assert.Equal("Нет цены скупа", records.Single(r => r.CropId == "potatoes").ProfitText);
        // Cucumbers use the default buy price 4500: 2 × (4000 − 4500) = −1000.
        Assert.Equal("-1\u00A0000", records.Single(r => r.CropId == "cucumbers").ProfitText);

        var groups = SaleGrouping.Group(records, TimeZoneInfo.Local);
        var tomatoes = groups.Single(g => g.CropId == "tomatoes");
        // Sales a and b give 15 units at 5200; a known profit of 10500 means 700 per unit over the
        // buy price.
        Assert.Equal((15L, 2, 10500m, "Помидоры"), (tomatoes.Quantity, tomatoes.Operations, tomatoes.KnownProfit, tomatoes.Name));
        Assert.Equal("+10\u00A0500", tomatoes.SignedProfit);
        Assert.Equal("Нет данных", groups.Single(g => g.CropId == "potatoes").SignedProfit);

        var totals = ProfitTotals.Calculate(records, data.Current.Id, DateTimeOffset.Now, TimeZoneInfo.Local);
        // Today and Month hold only the tomatoes, because potatoes have no profit and cucumbers
        // are two months old; all time adds −1000 for 9500.
        Assert.Equal((10500m, 10500m, 9500m), (totals.Today, totals.Month, totals.AllTime));
    }

    [Fact]
    public void Sync_PendingUploadedAndMergedRows()
    {
        var data = Fresh();
        data.Observe(Json($$"""
            {"prices":[{"crop":"Лук репчатый","price":9000,"reduced":false,"at":{{Ms(Now)}}}],
             "sales":[{"id":"s","crop":"Лук репчатый","quantity":1,"price":9500,"at":{{Ms(Now)}}}]}
            """));
        // Without harvest access only prices go up.
        Assert.Equal(["price"], data.Pending(pricesOnly: true).Select(x => x.Kind));
        // Pending returns the unsent price and sale.
        var sent = data.Pending();
        Assert.Equal(2, sent.Length);
        var remote = new HarvestData.Entry("remote", "sale", "RED", "Anna_Lee", Now.AddHours(-1),
            Json("""{"crop":"beets","quantity":4,"price":8000,"cost":6500}"""));
        // Apply takes the server's rows together with what was sent: the sent entries stop being
        // pending and the remote sale is merged in.
        data.Apply(Json("""{"rows":[""" + JsonSerializer.Serialize(remote) + "]}"), sent);
        Assert.Empty(data.Pending());
        // The remote sale's profit is 4 × (8000 − 6500) = 6000.
        Assert.Contains(new SaleHistoryStore().Records, r => r.Id == "remote" && r.Profit == 6000);
        // A row with the same id but other data replaces the local one.
        data.Merge([remote with { Data = Json("""{"crop":"beets","quantity":5,"price":8000,"cost":6500}""") }]);
        // The merged row replaces the one with the same id, so the quantity becomes 5.
        Assert.Equal(5, new SaleHistoryStore().Records.Single(r => r.Id == "remote").Quantity);
    }

    [Fact]
    public void Profiles_PerServerAndNicknameWithMigrationAndFarmerLevel()
    {
        // Scope ignores letter case and a leading space, and treats a space and an underscore
        // alike in the nickname.
        Assert.Equal(HarvestData.Scope("RED", "Anna Lee"), HarvestData.Scope("red", " anna_lee"));
        // The server is part of the scope.
        Assert.NotEqual(HarvestData.Scope("RED", "Anna_Lee"), HarvestData.Scope("GREEN", "Anna_Lee"));

        // An old store with one global profile, as saved before profiles were per character.
        var id = ++nextAccount;
        // A legacy profile with Enabled and Select on and Batch 30.
        var global = new HarvestData.Profile { Id = "global", Enabled = true, Select = true, Batch = 30 };
        global.Rules["tomatoes"].Minimum = 7777;
        Directory.CreateDirectory(Settings.PhoneBookFolder);
        // The store file is named after the licence account id, under PhoneBookFolder.
        File.WriteAllText(Path.Combine(Settings.PhoneBookFolder, $"harvest-{id}.json"),
            JsonSerializer.Serialize(new { Profiles = new[] { global }, Active = "global", Entries = Array.Empty<object>(), Uploaded = Array.Empty<string>() }));
        var data = HarvestData.Shared;
        data.BindAccount(id);
        // Reporting the character after binding moves the global profile onto that character's
        // scope.
        Play("RED", "Anna_Lee");
        var first = data.Current;
        // The migrated profile gets the character's scope and a "server · nickname" name, and
        // keeps its tomato minimum and batch size.
        Assert.Equal((HarvestData.Scope("RED", "Anna_Lee"), "RED · Anna_Lee", 7777m, 30), (first.Id, first.Name, first.Rules["tomatoes"].Minimum, first.Batch));
        // Enabled and Select do not carry over.
        Assert.False(first.Enabled || first.Select);
        first.Rules["tomatoes"].Minimum = 8000;
        // This store belongs to the RED profile that is active now.
        var store = new ProfileStore();

        // Another character gets its own default profile; the first one's store refuses to write to it.
        Play("GREEN", "Anna_Lee");
        // GREEN starts from the default tomato minimum of 5000.
        Assert.Equal(5000m, data.Current.Rules["tomatoes"].Minimum);
        // Once GREEN is active, the RED store refuses to write.
        Assert.Throws<InvalidOperationException>(() => store.UpdateSettings(_ => { }));

        // The farmer level follows the newest reading, from the bridge or the skills cache.
        data.Observe(Json($$"""{"farmerLevel":12,"farmerLevelAt":{{Ms(Now)}}}"""));
        // An older reading does not override the newer level 12.
        data.Observe(Json($$"""{"farmerLevel":9,"farmerLevelAt":{{Ms(Now.AddMinutes(-5))}}}"""));
        Assert.Equal(12, data.Current.FarmerLevel);
        // A newer job-4 reading from the skills cache wins over the bridge's level.
        GameSkillsData.Shared.Observe(Json($$"""{"skills":[{"group":"job","id":4,"level":14,"experience":5,"at":{{Ms(Now.AddMinutes(1))}}}]}"""));
        Assert.Equal(14, data.Current.FarmerLevel);
        Assert.Equal(14m, GameSkillsData.Shared.CurrentJob(4)!.Level);

        // Saved per licence account and loaded again.
        data.Save();
        data.BindAccount(++nextAccount);
        // Switching to another account and back forces the store to be read from disk.
        data.BindAccount(id);
        Play("RED", "Anna_Lee");
        // The in-memory edit to 8000 was written by Save and survives the reload.
        Assert.Equal(8000m, data.Current.Rules["tomatoes"].Minimum);
    }
}
