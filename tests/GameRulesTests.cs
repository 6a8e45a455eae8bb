using System.Globalization;
using System.Numerics;
using System.Text.Json;

namespace ValviNor.Tests;

/// <summary>
/// The game rules: the client's own self-checks, then one test per tracker job they leave out, each fed
/// with frames, chat lines and bridge JSON made here. Every test gets its own temporary data folder.
/// </summary>
public sealed class GameRulesTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "game-rules-tests-" + Guid.NewGuid().ToString("N"));

    public GameRulesTests() => Settings.SharedFolder = folder;

    public void Dispose()
    {
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);
    private static long Ms(DateTimeOffset at) => at.ToUnixTimeMilliseconds();

    /// <summary>The game reports this character now (the bridge's "account" object).</summary>
    private static void SignIn(string server, string nickname) =>
        GameAccounts.Observe(Json(new { game_identity_at = Ms(DateTimeOffset.UtcNow), nickname, server }));

    private static GameFrame Frame(Vector3? player, params GameObject[] objects) =>
        new(1, objects, null, "", null, null, null, null, null, player);

    // CannibalIconSelfTest is left out: it draws every marker with GDI+/WinForms (DigitMarkers), which
    // this test project (no Windows Desktop framework) cannot load, and which does not run on Linux.
    public static TheoryData<string> SelfChecks => new() { "cannibal roles", "portal transitions", "stick pickups", "computer club", "run statistics", "server restarts", "tv sound" };

    [Theory]
    [MemberData(nameof(SelfChecks))]
    public void SelfCheck_Passes(string name)
    {
        // Each throws on the first broken rule; a fresh data folder is created on first use.
        Action check = name switch
        {
            "cannibal roles" => CannibalRolesSelfTest.Run,
            "portal transitions" => PortalTransitionTrackerSelfTest.Run,
            "stick pickups" => StickPickupTests.Run,
            "computer club" => ComputerClubEvent.Check,
            "run statistics" => RunStatistics.Shared.SelfTest,
            "server restarts" => ServerRestarts.Check,
            "tv sound" => TvSoundSelfTest.Run,
            _ => throw new ArgumentException(name),
        };
        check();
        Assert.All(Directory.GetFiles(Settings.Folder, "*self-test.txt"), file => Assert.StartsWith("PASS", File.ReadAllText(file)));
    }

    [Fact]
    public void CorpseSearch_NearestFreshCorpseIsSearchedOnceUntilANewWindow()
    {
        var tracker = new CorpseSearchTracker();
        var here = new Vector3(100, 100, 20);
        var near = new GameObject(12377, here + Vector3.UnitX, 1);
        var far = new GameObject(12376, here + 3 * Vector3.UnitX, 3);
        // Not offered: a corpse at a fixed excluded spot, a crate, a corpse out of reach.
        GameObject[] never = [new(12510, new(1723.6f, 558.1f, 2183.2f), 0.5f), new(2041, here, 0.2f), new(12512, here + 4 * Vector3.UnitX, 4)];
        tracker.Observe(Frame(here, never), 0);
        Assert.False(tracker.Confirm(100));
        tracker.Observe(Frame(here, [far, near, .. never]), 1000);
        Assert.True(tracker.Confirm(2500));
        Assert.False(tracker.Confirm(2600));
        // The same corpse drifting less than 0.5 m is still the searched one.
        Assert.True(tracker.Searched(near with { Position = near.Position + new Vector3(0.4f, 0, 0) }));
        Assert.False(tracker.Searched(near with { Position = near.Position + new Vector3(0.6f, 0, 0) }));
        Assert.False(tracker.Searched(far));
        // A searched corpse nearer than a fresh one gives way to it.
        var fresh = new GameObject(12510, here + 2 * Vector3.UnitX, 2);
        tracker.Observe(Frame(here, [near, fresh]), 2700);
        Assert.True(tracker.Confirm(2700));
        // A sighting older than 1.5 s is not confirmed; leaving the corpses clears the candidate.
        tracker.Observe(Frame(here, far), 5000);
        Assert.False(tracker.Confirm(6501));
        tracker.Observe(Frame(here), 7000);
        Assert.False(tracker.Confirm(7000));
        // A new game window forgets what was searched.
        tracker.Observe(Frame(here, near) with { Window = 2 }, 8000);
        Assert.True(tracker.Confirm(8000));
    }

    [Fact]
    public void DrowningQuest_CountsTheSuccessSoundOnlyWithinTheInscribedMinute()
    {
        static DateTimeOffset At(int minute, int second) => new(2026, 11, 1, 14, minute, second, TimeSpan.FromHours(3));
        var quest = new DrowningQuest();
        Assert.EndsWith("ожидание новой надписи", quest.Status(At(5, 0)));
        Assert.EndsWith("часы недоступны", quest.Status(null));
        // A minute already over is never moved to the next day; an impossible time is ignored.
        quest.SetInscription("Утопись в колодце в 14:04", At(5, 30), 1);
        Assert.Null(quest.JumpTime);
        quest.SetInscription("Утопись в колодце в 25:00", At(5, 30), 2);
        Assert.Null(quest.JumpTime);
        quest.SetInscription("Утопись в колодце в 14:06", At(5, 30), 3);
        Assert.Equal(("14:06", true), (quest.JumpTime, quest.Waiting(At(5, 30))));
        Assert.EndsWith("цель 14:06 · ожидание минуты", quest.Status(At(5, 30)));
        // Jumps count only inside the minute and within 3 m across and 5 m up or down of the well.
        quest.Jump(WellBoundary.Center, At(5, 59), 1);
        quest.Jump(WellBoundary.Center + new Vector3(3.1f, 0, 0), At(6, 10), 2);
        Assert.False(quest.HasJumped);
        quest.WellEntered(WellBoundary.Center + new Vector3(2, 2, -5), At(6, 10), 3);
        Assert.True(quest.HasJumped);
        Assert.EndsWith("прыгайте сейчас", quest.Status(At(6, 10)));
        // Completion needs the verified sound, inside the minute, at the well bottom's height.
        Assert.False(quest.Confirm(At(6, 20), 2000, false));
        Assert.False(quest.Confirm(At(6, 20), 1949, true));
        Assert.False(quest.Confirm(At(7, 0), 2000, true));
        Assert.True(quest.Confirm(At(6, 59), 2000, true));
        Assert.Equal("Утонуть в колодце: выполнено", quest.Status(At(8, 0)));
        // After a death the inscription seen then stays void until another one arrives.
        quest.ResetAfterDeath(3);
        quest.SetInscription("Утопись в колодце в 14:09", At(8, 0), 3);
        Assert.Null(quest.JumpTime);
        quest.SetInscription("Утопись в колодце в 14:09", At(8, 0), 4);
        Assert.Equal("14:09", quest.JumpTime);
        // A passed minute is dropped when the status is read.
        Assert.EndsWith("время истекло, ждём звук надгробия", quest.Status(At(10, 0)));
        Assert.Null(quest.JumpTime);
    }

    [Fact]
    public void TvSignalSearch_StagesNarrowTheCandidatesToTheSignalsSpot()
    {
        var spot = WellBoundary.Center + new Vector3(70, 0, 0);
        var search = new TvSignalSearch(false);
        // Stage 1 keeps 58+ from where it was read, stage 4 within 12: one area around the spot is left.
        search.Observe(1, WellBoundary.Center, "test", 1000);
        search.Observe(4, spot, "test", 1100);
        var target = Assert.IsType<Vector3>(search.Target);
        Assert.True(Vector2.Distance(new(target.X, target.Y), new(spot.X, spot.Y)) <= 12);
        Assert.Equal("ТВ: возможных областей 1", search.Status);
        // A stage outside 1–4 changes nothing; a reading no candidate fits is skipped.
        search.Observe(5, WellBoundary.Center, "test", 1200);
        search.Observe(0, WellBoundary.Center, "test", 1300);
        Assert.Equal((target, "ТВ: возможных областей 1"), (search.Target!.Value, search.Status));
        search.Observe(4, WellBoundary.Center, "test", 1400);
        Assert.Equal((target, "ТВ: противоречивый замер пропущен"), (search.Target!.Value, search.Status));
    }

    [Fact]
    public void MiningTelemetry_SamplesSpawnsWhileStillAndKeepsDurabilityOfLiveOres()
    {
        SignIn("RED", "Ore_Miner");
        var telemetry = new MiningTelemetry { Enabled = true };
        var player = new Vector3(10, 10, 10);
        GameObject Ore(uint address, int model, float x) => new(model, player + new Vector3(x, 0, 0), x, address) { ObjectGeneration = 1 };
        GameFrame At(params GameObject[] ores) => Frame(player, [.. ores, new(3227, player, 1)]) with { GameProcessId = 40 };
        telemetry.Observe(At(Ore(1, 7234, 4)), 0);
        // An ore appearing before 3 s of standing still is not a spawn.
        telemetry.Observe(At(Ore(1, 7234, 4), Ore(2, 7235, 8)), 2000);
        Assert.Equal("Замер: ждём новые руды", telemetry.SpawnCaption);
        telemetry.Observe(At(Ore(1, 7234, 4), Ore(2, 7235, 8), Ore(3, 7237, 12)), 3000);
        Assert.Equal(("Новые появления: 12–12 м · 1", 3), (telemetry.SpawnCaption, telemetry.Ores.Length));

        // Durability rows apply only for this game process, a live ore and 0 ≤ current ≤ maximum.
        telemetry.ObserveDurability(Json(new { pid = 41, rows = new[] { new { address = 1, model = 7234, generation = 1, current = 5, maximum = 60 } } }));
        Assert.Equal("Прочность —", telemetry.DurabilityText(Ore(1, 7234, 4)));
        telemetry.ObserveDurability(Json(new { pid = 40, rows = new object[] {
            new { address = 1, model = 7234, generation = 1, current = 38, maximum = 60 },
            new { address = 2, model = 7235, generation = 1, current = 61, maximum = 60 },
            new { address = 3, model = 7234, generation = 1, current = 1, maximum = 60 },
            new { address = "x" } } }));
        Assert.Equal(["38 / 60", "Прочность —", "Прочность —"], new[] { Ore(1, 7234, 4), Ore(2, 7235, 8), Ore(3, 7237, 12) }.Select(telemetry.DurabilityText));
        // A reused entity (same address, new generation) does not inherit the reading.
        telemetry.Observe(At(Ore(1, 7234, 4) with { ObjectGeneration = 2 }), 3100);
        Assert.Equal("Прочность —", telemetry.DurabilityText(Ore(1, 7234, 4)));
        // Another character (or game process) starts over.
        SignIn("RED", "Ore_Other");
        telemetry.Observe(At(Ore(1, 7234, 4)), 3200);
        Assert.Equal("Замер: ждём новые руды", telemetry.SpawnCaption);
    }

    [Fact]
    public void MonsterLife_TwoDownPollsEndALifeAndTheDownPoseIsReadFromTheNodeChain()
    {
        var tracker = new MonsterLifeTracker();
        Assert.Equal([true, false, false, true, true], new[] { true, true, true, false, true }.Select(down => tracker.Alive(7, 2893, down)));

        // Game memory from 0x20000: render object → chain pointer (+60) → nodes {next, …, target (+16), weight (+20)}.
        const uint Base = 0x20000, Render = Base + 0x100, Chain = Base + 0x200, First = Base + 0x300, Second = Base + 0x400, Wrong = Base + 0x500, Tagged = Base + 0x600;
        var memory = new byte[0x1000];
        void Put(uint address, uint value) => BitConverter.TryWriteBytes(memory.AsSpan((int)(address - Base)), value);
        void Weight(uint node, float value) => BitConverter.TryWriteBytes(memory.AsSpan((int)(node + 20 - Base)), value);
        byte[] Read(uint address, int length) => address >= Base && address + length <= Base + memory.Length ? memory[(int)(address - Base)..(int)(address - Base + length)] : [];
        Put(Render + 60, Chain); Put(Chain, First);
        Put(First, Second); Put(First + 16, Wrong); Weight(First, 1);
        Put(Second, First); Put(Second + 16, Tagged); Weight(Second, 0.95f);
        Put(Wrong, 1); Put(Tagged, 4245170662u);
        Assert.True(MonsterLifeTracker.DownPose(Read, Render));
        // A weak weight, a loop without the tag, a short read or a null render object: not down.
        Weight(Second, 0.5f);
        Assert.False(MonsterLifeTracker.DownPose(Read, Render));
        Put(Chain, Base + 0xFF8);
        Assert.False(MonsterLifeTracker.DownPose(Read, Render));
        Assert.False(MonsterLifeTracker.DownPose(Read, 100));
    }

    [Fact]
    public void OnryoTimer_FillsWhileWaitingAndDrainsWhileChasing()
    {
        // Waiting: the last 21 s of the duration are not shown; chasing: the last 5 s.
        var waiting = new OnryoTimer(1000, 81000, false);
        Assert.Equal((0.5f, 30, false), waiting.At(31000));
        Assert.Equal((1f, 0, false), waiting.At(90000));
        Assert.Null(waiting.At(999));
        var chasing = new OnryoTimer(1000, 25000, true);
        Assert.Equal((0.75f, 15, true), chasing.At(6000));
        Assert.Null(chasing.At(21000));
        Assert.Null(new OnryoTimer(0, 21000, false).At(10));
    }

    [Fact]
    public void PortalAutoInteract_TapsSpaceAndEnterBesideAPortalAndPausesAfterAJump()
    {
        var keys = new List<string>();
        var presser = new PortalAutoInteract(down => keys.Add(down ? "S" : "s"), down => keys.Add(down ? "E" : "e"));
        var stand = new Vector3(50, 50, 10);
        GameFrame Near(Vector3 player) => Frame(player, new GameObject(13157, player + new Vector3(1.7f, 0, 0), 1.7f));
        void Run(GameFrame? frame, bool active, long from, long to, List<(long, string)> log)
        {
            for (var now = from; now <= to; now += 5)
            {
                var count = keys.Count;
                presser.Tick(frame, active, now);
                log.AddRange(keys.Skip(count).Select(key => (now, key)));
            }
        }
        // Space held 40 ms every 400 ms, Enter held 35 ms at 60, 180 and 300 ms of each cycle.
        var cycle = new List<(long, string)>();
        Run(Near(stand), true, 0, 400, cycle);
        Assert.Equal([(0, "S"), (40, "s"), (60, "E"), (95, "e"), (180, "E"), (215, "e"), (300, "E"), (335, "e"), (400, "S")], cycle);
        // A jump of more than 25 m releases the key and pauses for 2 s.
        var jump = new List<(long, string)>();
        Run(Near(stand + new Vector3(30, 0, 0)), true, 405, 2405, jump);
        Assert.Equal([(405, "s"), (2405, "S")], jump);
        presser.Stop();
        Assert.Equal("s", keys[^1]);
        // Nothing is pressed while switched off, without a portal within 1.75 m, or without a position.
        var idle = new List<(long, string)>();
        Run(Near(stand), false, 3000, 3400, idle);
        Run(Frame(stand, new GameObject(13161, stand + new Vector3(1.8f, 0, 0), 1.8f)), true, 3500, 3900, idle);
        Run(Near(stand) with { PlayerPosition = null }, true, 4000, 4400, idle);
        Assert.Empty(idle);
    }

    [Fact]
    public void PlayerNeeds_ChatWarningsAndBridgeReadingsOfTheCurrentCharacter()
    {
        Assert.Equal([0, 1, 2, 3, null, null], new[] { "[12:00:00] Вы начинаете плохо пахнуть!", "{FF0000}Вы хотите справить большую нужду!",
            "[12:00:01] {FFFFFF}Вы хотите есть!", "Вы хотите пить", "Needs_Pal: Вы хотите есть!", "Вы хотите есть рыбу" }.Select(PlayerNeeds.WarningType));
        SignIn("SILVER", "Needs_Owner");
        var needs = new PlayerNeeds();
        needs.ObserveChat("[12:00:01] Вы хотите есть!");
        Assert.Equal("Вы хотите есть", needs.Snapshot()[2].Warning);
        var now = DateTimeOffset.UtcNow;
        JsonElement Reading(string server, string nickname, int type, double value, DateTimeOffset at) =>
            Json(new[] { new { server, nickname, values = new[] { new { type, value, at = Ms(at) } } } });
        // Older than the warning, another character, out of range, a day old: all ignored.
        needs.Observe(Reading("SILVER", "Needs_Owner", 2, 10, now.AddSeconds(-5)));
        needs.Observe(Reading("SILVER", "Needs_Pal", 2, 10, now.AddMilliseconds(100)));
        needs.Observe(Reading("SILVER", "Needs_Owner", 3, 101, now.AddMilliseconds(100)));
        needs.Observe(Reading("SILVER", "Needs_Owner", 1, 50, now.AddDays(-2)));
        Assert.Equal([null, null, null, null, null], needs.Snapshot().Select(v => v.Raw));
        // Server and nickname match loosely; health goes up to 1000; a rise clears the warning.
        needs.Observe(Reading("silver", "needs owner", 2, 40, now.AddMilliseconds(100)));
        needs.Observe(Reading("SILVER", "Needs_Owner", 4, 900, now.AddMilliseconds(100)));
        Assert.Equal((40d, "Вы хотите есть", 900d), (needs.Snapshot()[2].Raw, needs.Snapshot()[2].Warning, needs.Snapshot()[4].Raw));
        needs.Observe(Reading("SILVER", "Needs_Owner", 2, 45, now.AddMilliseconds(200)));
        Assert.Null(needs.Snapshot()[2].Warning);
        // Another character in the game starts from empty values.
        var revision = needs.Revision;
        SignIn("SILVER", "Needs_Other");
        Assert.All(needs.Snapshot(), value => Assert.Equal(new PlayerNeeds.Value(), value));
        Assert.True(needs.Revision > revision);
    }

    [Fact]
    public void PlayerProgress_BalanceFromGameSamplesRewardsAndCloudAndKeptAcrossRestarts()
    {
        // A fresh tracker, as the client starts on a machine without saved progress.
        static PlayerProgress Start() => (PlayerProgress)Activator.CreateInstance(typeof(PlayerProgress), nonPublic: true)!;
        var progress = Start();
        Assert.Null(progress.UploadProfile());
        object Sample(string nickname, long observed, long candy) =>
            new { nickname, server = "RED", observed_at = observed, candy, level = 3, experience = 10, experience_required = 100 };
        progress.Observe(Json(Sample("Candy_Owner", 1000, 500)));
        Assert.Equal((500L, false, "Candy_Owner · RED"), (progress.Balance, progress.IsEstimated, progress.Status));
        // Rewards after the sample add up once each; one at or before it is already inside it.
        var after = DateTimeOffset.FromUnixTimeMilliseconds(2000);
        progress.Award("reward-1", 200, after);
        progress.Award("reward-1", 200, after);
        progress.Award("reward-0", 50, DateTimeOffset.FromUnixTimeMilliseconds(1000));
        progress.Award("reward-2", -5, after);
        Assert.Equal((700L, true), (progress.Balance, progress.IsEstimated));
        // Another character's or an older sample changes nothing; a newer one replaces what it covers.
        progress.Observe(Json(Sample("Candy_Other", 5000, 1)));
        Assert.Equal(("В игре другой персонаж; история привязанного аккаунта сохранена", 700L), (progress.Status, progress.Balance));
        progress.Observe(Json(Sample("Candy_Owner", 900, 1)));
        Assert.Equal(700L, progress.Balance);
        progress.Observe(Json(Sample("candy_owner", 3000, 900)));
        Assert.Equal((900L, false, "candy_owner"), (progress.Balance, progress.IsEstimated, progress.Value.Nickname));
        // The cloud copy: a newer balance without "candy_estimated" counts as estimated; the newest goal wins.
        progress.MergeCloud(Json(new { nickname = "Candy_Other", server = "RED", balance_at = 9000, candy = 1 }));
        progress.MergeCloud(Json(new { nickname = "Candy_Owner", server = "red", balance_at = 4000, candy = 1000, goal_updated_at = 10, goal = 5000 }));
        progress.MergeCloud(Json(new { balance_at = 3500, candy = 2, goal_updated_at = 5, goal = 1 }));
        Assert.Equal((1000L, true, 5000L, 3), (progress.Balance, progress.IsEstimated, progress.Value.Goal, progress.Value.Level));
        Assert.Contains("\"candy\":1000", JsonSerializer.Serialize(progress.UploadProfile()));
        // Saved under the data folder, so a restarted client reads the same state.
        Assert.Equal((1000L, "Candy_Owner", 5000L), (Start().Balance, Start().Value.Nickname, Start().Value.Goal));
        Assert.False(File.Exists(Path.Combine(Settings.Folder, "player-progress.json.tmp")));
        // A profile as UploadProfile sends it carries its flag as a boolean.
        progress.MergeCloud(Json(new { balance_at = 4500, candy = 1100, candy_estimated = false }));
        Assert.Equal((1100L, false), (progress.Balance, progress.IsEstimated));
    }

    [Fact]
    public void RunStatisticsAndGameHistory_KeepAFileTheyCannotReadAside()
    {
        // A corrupt file is moved aside, not overwritten by the empty state the store then saves.
        var runs = Path.Combine(Settings.Folder, "run-statistics.json");
        File.WriteAllText(runs, "{ broken");
        ((RunStatistics)Activator.CreateInstance(typeof(RunStatistics), nonPublic: true)!).AddManualCassette();
        Assert.Equal("{ broken", File.ReadAllText(runs + ".unreadable"));
        var games = Path.Combine(Directory.CreateDirectory(Settings.PhoneBookFolder).FullName, "game-history-5.json");
        File.WriteAllText(games, "[ broken");
        var history = new GameHistory();
        history.BindAccount(5);
        history.ObserveRestart(ServerRestarts.SampleEntry(new string('C', 64), DateTimeOffset.UtcNow, new("warning", 60, DateTimeOffset.UtcNow)));
        Assert.Equal("[ broken", File.ReadAllText(games + ".unreadable"));
        Assert.Single(JsonSerializer.Deserialize<GameHistory.Entry[]>(File.ReadAllText(games))!);
    }

    [Fact]
    public void FishingStatistics_OwnCatchesOnceWithUploadsMergesAndBoatCargo()
    {
        Assert.Equal(("Осётр", 12.5, null, "12:00:01"), FishingStatistics.Parse("[12:00:01] {FFCC00}Вы поймали: Осетр [12,5 кг]"));
        Assert.Equal(("Щука", 3.25, "Fish_Owner", ""), FishingStatistics.Parse("Fish_Owner поймала рыбу «Щука» весом 3.25 кг"));
        Assert.All(["Вы поймали: Кит [5 кг]", "Вы поймали: Карп [0 кг]", "Вы поймали: Карп [10001 кг]", "Fish_Owner: Вы поймали: Карп [5 кг]"],
            line => Assert.Null(FishingStatistics.Parse(line)));

        SignIn("YELLOW", "Fish_Owner");
        var account = DateTime.UtcNow.Ticks;
        var fishing = new FishingStatistics();
        fishing.BindAccount(account);
        var added = new List<FishingStatistics.Catch>();
        fishing.Added += added.Add;
        FishingStatistics.BoatMode = true;
        try
        {
            fishing.Observe("Вы поймали: Карп [2 кг]", "chat:1");
            Assert.True(fishing.SetCargoWeight(100));
            Assert.False(fishing.SetCargoWeight(-1));
            fishing.Observe("[12:00:01] Вы поймали: Осетр [12,5 кг]", "chat:2");
            // The same catch through another line, a repeated line, and someone else's catch add nothing.
            fishing.Observe("Fish_Owner поймал рыбу Осётр весом 12,5 кг", "chat:3");
            fishing.Observe("[12:00:01] Вы поймали: Осетр [12,5 кг]", "chat:2");
            fishing.Observe("Fish_Pal поймал рыбу Сом весом 20 кг", "chat:4");
        }
        finally { FishingStatistics.BoatMode = false; fishing.Added -= added.Add; }
        Assert.Equal(["Карп", "Осётр"], added.Select(x => x.Species));
        Assert.Equal(112.5, fishing.CargoWeight("YELLOW", "fish_owner"));
        Assert.Equal([("Осётр", 1, 12.5), ("Карп", 1, 2d)], FishingStatistics.Totals(fishing.History("YELLOW", "FISH_OWNER")).Select(t => (t.Species, t.Count, t.TotalWeight)));
        // Uploaded rows leave the queue; a database row replaces the local one with its id.
        fishing.Uploaded([added[0]]);
        Assert.Equal([added[1].Id], fishing.Pending().Select(x => x.Id));
        fishing.Merge([added[1] with { Weight = 13, Source = "db" }, new("remote", "YELLOW", "Fish_Owner", "Сом", 20, DateTimeOffset.UtcNow.AddDays(-1), "db")]);
        Assert.Empty(fishing.Pending());
        Assert.Equal([13d, 2, 20], fishing.History("YELLOW", "Fish_Owner").Select(x => x.Weight));
        // Rows, acknowledgements and cargo are the account's files: binding again reads them back.
        var again = new FishingStatistics();
        again.BindAccount(account);
        Assert.Equal((3, 0, 112.5), (again.History("YELLOW", "Fish_Owner").Length, again.Pending().Length, again.CargoWeight("YELLOW", "Fish_Owner")));
        Assert.Equal([("YELLOW", "Fish_Owner")], again.Profiles());
    }

    [Fact]
    public void FishingHud_SnapshotFromTheBridgeKeepsTheBoatOnlyWhenWhole()
    {
        try
        {
            FishingHudState.Observe(Json(new { active = true, rod = "RT 350 (78%)", bait = new string('ч', 130), skill = 14, category = "10 - 50 кг",
                zoneKg = 2828, boatKg = 227.5, boatCapacity = 3000, boatId = 771, boatStale = true, boatAgeSeconds = 3.7 }));
            var hud = FishingHudState.Current!;
            Assert.Equal(("RT 350 (78%)", 120, "", "10 - 50 кг", 2828d), (hud.Rod, hud.Bait.Length, hud.Skill, hud.Category, hud.ZoneKg));
            Assert.Equal((227.5, 3000d, 771, true, 3), (hud.BoatKg, hud.BoatCapacity, hud.BoatId, hud.BoatStale, hud.BoatAgeSeconds));
            // A fractional boat id or a zero capacity drops the whole boat reading.
            FishingHudState.Observe(Json(new { active = true, boatKg = 227.5, boatCapacity = 3000, boatId = 12.5, boatStale = true }));
            Assert.Equal((null, null, null, false), (FishingHudState.Current!.BoatKg, FishingHudState.Current.BoatCapacity, FishingHudState.Current.BoatId, FishingHudState.Current.BoatStale));
            FishingHudState.Observe(Json(new { active = true, boatKg = 227.5, boatCapacity = 0, boatId = 771 }));
            Assert.Null(FishingHudState.Current!.BoatId);
            // Not an object: kept; not literally active: cleared.
            FishingHudState.Observe(Json(new[] { 1 }));
            Assert.NotNull(FishingHudState.Current);
            FishingHudState.Observe(Json(new { active = "true" }));
            Assert.Null(FishingHudState.Current);

            FishingHudState.ObserveBoatDiagnostics(Json(new { state = "ready" }));
            Assert.Equal("Груз текущей лодки", FishingHudState.BoatStatus);
            FishingHudState.ObserveBoatDiagnostics(Json(new { state = 5 }));
            Assert.Equal("Груз текущей лодки", FishingHudState.BoatStatus);
            FishingHudState.ObserveBoatDiagnostics(Json(new { state = "unknown-state" }));
            Assert.Equal("Ожидаем данные транспорта персонажа", FishingHudState.BoatStatus);
        }
        finally { FishingHudState.Current = null; }
    }

    [Fact]
    public void FarmEstimates_GamesWithoutAFixedRewardAverageTheirRecordedCandy()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("ru-RU");
        try
        {
            var end = DateTimeOffset.UtcNow;
            RunStatistics.Run Run(int minutes, int? candy, string game = "Людоеды") => new() { Game = game, Started = end.AddMinutes(-minutes), Finished = end, Candy = candy };
            // Runs without candy add no reward sample; runs without a duration add no time sample.
            var estimate = FarmEstimates.Calculate("Людоеды", [Run(10, 300), Run(5, null), Run(0, 500), Run(5, 0)], 1000);
            Assert.Equal((4, 400d, 400d, 3L, 1d / 3), (estimate.Samples, estimate.Candy, estimate.Seconds, estimate.Runs, estimate.Hours));
            var unknown = FarmEstimates.Calculate("Хэллоуинская западня", [Run(5, null, "Хэллоуинская западня")], 1000);
            Assert.Equal((null, null), (unknown.Runs, unknown.Hours));
            Assert.Equal(("1,5 мин", "1,5 ч"), (FarmEstimates.Duration(90), FarmEstimates.Duration(5400)));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void ComputerClubSchedule_NextFourSlotsByMoscowHourParity()
    {
        // 11:30 UTC is 14:30 in Moscow: even hours hold the arms race and the races, odd ones parkour and zombies.
        var slots = ComputerClubSchedule.Upcoming(DateTimeOffset.Parse("2026-12-06T11:30:00Z"), TimeZoneInfo.Utc);
        Assert.Equal([("14:55", "Гонки"), ("15:25", "Паркур"), ("15:55", "Зомби"), ("16:25", "Гонка вооружений")], slots.Select(s => (s.ServerTime.ToString("HH:mm"), s.Name)));
        Assert.Equal((DateTimeOffset.Parse("2026-12-06T11:55:00Z"), TimeSpan.Zero), (slots[0].LocalTime, slots[0].LocalTime.Offset));
        // The display zone changes only the local time; a slot starting exactly now is over.
        var plusFive = TimeZoneInfo.CreateCustomTimeZone("test+5", TimeSpan.FromHours(5), "test+5", "test+5");
        var later = ComputerClubSchedule.Upcoming(DateTimeOffset.Parse("2026-12-06T16:55:00+05:00"), plusFive);
        Assert.Equal((("15:25", "Паркур"), "17:25"), ((later[0].ServerTime.ToString("HH:mm"), later[0].Name), later[0].LocalTime.ToString("HH:mm")));
    }

    [Fact]
    public void GameIdentities_ServerRenamesChainInTimeAndOnlyValidRowsApply()
    {
        var at = DateTimeOffset.UtcNow.AddHours(-1);
        var response = Json(new
        {
            identities = new
            {
                renames = new[] {
                    new { server = "GREEN", oldName = "Chain_Second", newName = "Chain_Third", at = at.AddMinutes(20) },
                    new { server = "GREEN", oldName = "Chain_First", newName = "Chain_Second", at = at.AddMinutes(10) },
                    new { server = "MOON", oldName = "Chain_First", newName = "Chain_Moon", at = at.AddMinutes(30) },
                    new { server = "GREEN", oldName = "Unknown_5", newName = "Chain_Masked", at = at.AddMinutes(30) } },
                masks = new[] { new { nickname = "Chain_Third", mask = "77" }, new { nickname = "Chain_Third", mask = "7a" } },
            }
        });
        GameIdentities.Merge(response, "GREEN");
        // A name seen before both renames resolves through both; one seen in between only through the later.
        Assert.Equal("Chain_Third", GameIdentities.Resolve("GREEN", "chain_first", at));
        Assert.Equal("Chain_First", GameIdentities.Resolve("GREEN", "Chain_First", at.AddMinutes(15)));
        Assert.Equal("Chain_Third", GameIdentities.Resolve("GREEN", "Chain_Second", at.AddMinutes(15)));
        Assert.Equal(("Chain_First", "Unknown_5"), (GameIdentities.Resolve("RED", "Chain_First", at), GameIdentities.Resolve("GREEN", "Unknown_5", at)));
        Assert.Equal(("77", null), (GameIdentities.Mask("GREEN", "Chain_Third"), GameIdentities.Mask("RED", "Chain_Third")));
        var saved = File.ReadAllText(Path.Combine(Settings.PhoneBookFolder, "game-identities.json"));
        Assert.Contains("Chain_Third", saved);
        Assert.DoesNotContain("Chain_Moon", saved);
    }

    [Fact]
    public void GameAccounts_FreshValidSamplesOnlyWithMoneyKeptForTheSameCharacter()
    {
        void Sample(object value) => GameAccounts.Observe(Json(value));
        var now = Ms(DateTimeOffset.UtcNow);
        Sample(new { game_identity_at = now, nickname = " Acc Owner ", server = "azure", game_level = 12, game_cash = "1500", game_bank = "99999999999999999999" });
        Assert.Equal(new GameAccounts.Profile("AZURE", "Acc_Owner", 12, "1500", "99999999999999999999"), GameAccounts.Current);
        // The same character keeps level and money a sample lacks or carries malformed; another does not.
        Sample(new { game_identity_at = now, nickname = "Acc_Owner", server = "AZURE", game_cash = "12.5", game_level = -1 });
        Assert.Equal(new GameAccounts.Profile("AZURE", "Acc_Owner", 12, "1500", "99999999999999999999"), GameAccounts.Current);
        Sample(new { game_identity_at = now, nickname = "Acc_Other", server = "AZURE" });
        Assert.Equal(("Acc_Other", null, null), (GameAccounts.Current!.Nickname, GameAccounts.Current.Level, GameAccounts.Current.Cash));
        // Stale, future, unknown-server and placeholder-name samples are refused.
        Sample(new { game_identity_at = now - 6000, nickname = "Acc_Stale", server = "AZURE" });
        Sample(new { game_identity_at = now + 60000, nickname = "Acc_Future", server = "AZURE" });
        Sample(new { game_identity_at = now, nickname = "Acc_Moon", server = "MOON" });
        Sample(new { game_identity_at = now, nickname = "Unknown_1", server = "AZURE" });
        Assert.Equal("Acc_Other", GameAccounts.Current!.Nickname);
        // Right after a server rename, samples still carrying the old name count as the new one.
        GameIdentities.Apply(new("AZURE", "Acc_Other", "Acc_Renamed", DateTimeOffset.UtcNow));
        Sample(new { game_identity_at = Ms(DateTimeOffset.UtcNow), nickname = "Acc_Other", server = "AZURE" });
        Assert.Equal("Acc_Renamed", GameAccounts.Current!.Nickname);
        // A sample is current for 5 s from the game's own stamp; the server stays known after that.
        Sample(new { game_identity_at = Ms(DateTimeOffset.UtcNow) - 4800, nickname = "Acc_Renamed", server = "AZURE" });
        Assert.NotNull(GameAccounts.Current);
        Thread.Sleep(300);
        Assert.Null(GameAccounts.Current);
        Assert.Equal("AZURE", GameAccounts.LastKnownServer);
    }

    [Fact]
    public void Settings_LoadSaveAndImportOfObjectRules()
    {
        var path = Path.Combine(Settings.Folder, "settings.json");
        // No file: defaults with the objects this version marks (portals, code digits 0–9).
        var settings = Settings.Load();
        Assert.Equal([13157, 13161, .. Enumerable.Range(18060, 10)], settings.Objects.Select(o => o.Id));
        Assert.True(settings.OverlayEnabled);
        settings.OverlayHotkeyKey = 0x77;
        settings.RelogHotkeys["house"] = new() { Key = 0x70, Modifiers = 2 };
        settings.Objects.RemoveAt(0);
        settings.Objects[0].Argb = 0x123456;
        settings.Objects.Add(new ObjectRule { Id = 3227, Name = "Тыква", Enabled = false });
        settings.Save();
        Assert.False(File.Exists(path + ".tmp"));
        // Saved values come back; kept rules stay as saved and a missing new object joins at the end.
        var loaded = Settings.Load();
        Assert.Equal((0x77, 0x70, 2), (loaded.OverlayHotkeyKey, loaded.RelogHotkeys["house"].Key, loaded.RelogHotkeys["house"].Modifiers));
        Assert.Equal([13161, .. Enumerable.Range(18060, 10), 3227, 13157], loaded.Objects.Select(o => o.Id));
        Assert.Equal((0x123456, false), (loaded.Objects[0].Argb, loaded.Objects[^2].Enabled));
        // Without module access the overlay starts off; the saved settings are not touched.
        Assert.Equal((false, 0x77, true), (loaded.ForFreeModule().OverlayEnabled, loaded.ForFreeModule().OverlayHotkeyKey, loaded.OverlayEnabled));
        File.WriteAllText(path, "{");
        Assert.Equal(0, Settings.Load().OverlayHotkeyKey);

        // Thelupa configurations: #RRGGBB gets full alpha, #AARRGGBB keeps its own, "enabled" defaults to on.
        var rules = Settings.Import("""{"objects":[{"id":3227,"name":"Тыква","color":"#FF9800"},{"id":2041,"name":"Сундук","color":"#80FF9800","enabled":false}]}""");
        Assert.Equal([(3227, unchecked((int)0xFFFF9800), true), (2041, unchecked((int)0x80FF9800), false)], rules.Select(r => (r.Id, r.Argb, r.Enabled)));
        Assert.Throws<KeyNotFoundException>(() => Settings.Import("""{"objects":[{"id":1,"name":"a"}]}"""));
        Assert.Throws<FormatException>(() => Settings.Import("""{"objects":[{"id":1,"name":"a","color":"#GG0000"}]}"""));
        Assert.Throws<InvalidOperationException>(() => Settings.Import("""{"objects":[{"id":"1","name":"a","color":"#FFFFFF"}]}"""));
        // The --demo object set embedded in the client imports the same way.
        using var demo = new StreamReader(typeof(Settings).Assembly.GetManifestResourceStream("ValviNor.thelupa-halloween.json")!);
        Assert.Contains(Settings.Import(demo.ReadToEnd()), rule => rule.Id == 3227 && rule.Enabled);
        // The streamer HUD balance: blank is 0, at most 999 999 999.
        Assert.Equal([0L, 1500, 999_999_999], new[] { " ", " 1500 ", "5000000000" }.Select(Settings.HudBalance));
    }
}
