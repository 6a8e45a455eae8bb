using System.Diagnostics;
using System.Numerics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using ValviNor;

/// <summary>
/// The frame loop's parts that run without Windows: the CEF bridge's file protocol with the stand-in worker
/// (python3), the settings → bridge sync, the chat-log reader, the crate models the overlay draws, the
/// markers it picks, and the trackers no other test feeds. Files go under a temporary folder.
/// </summary>
[Collection("Client stores")]
public sealed class BridgeAndTrackerTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("bridge-tracker-tests-").FullName;

    public BridgeAndTrackerTests() => Settings.SharedFolder = root;

    public void Dispose()
    {
        try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    static void SignIn(string server, string nickname) => GameAccounts.Observe(JsonSerializer.SerializeToElement(
        new { game_identity_at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), nickname, server }));

    [Fact]
    public void Bridge_WorkerHeartbeatsAnswersCommandsUnavailableTakesTheSettingsAndStopsOnShutdown()
    {
        // The session folder as CefBridgeRuntime lays it out: the embedded ValviNor.Bridge.* files under
        // .tools/cef-live-test, started with the session, the game pid and the owner pid.
        var session = Path.Combine(Settings.Folder, "cef-bridge", "20260101-000000-000");
        var tools = Directory.CreateDirectory(Path.Combine(session, ".tools", "cef-live-test")).FullName;
        var client = typeof(CefBridgeRuntime).Assembly;
        foreach (var name in client.GetManifestResourceNames().Where(n => n.StartsWith("ValviNor.Bridge.", StringComparison.Ordinal)))
        {
            using var source = client.GetManifestResourceStream(name)!;
            using var target = File.Create(Path.Combine(tools, name["ValviNor.Bridge.".Length..]));
            source.CopyTo(target);
        }
        var start = new ProcessStartInfo("python3") { UseShellExecute = false, WorkingDirectory = session };
        start.Environment["ZENRAVIA_OWNER_PID"] = Environment.ProcessId.ToString();
        foreach (var argument in new[] { "-B", Path.Combine(tools, "worker.py"), session, Environment.ProcessId.ToString(), "unified", "0" })
            start.ArgumentList.Add(argument);
        using var worker = Process.Start(start)!;
        try
        {
            var bridge = CefBridgeRuntime.Shared;
            typeof(CefBridgeRuntime).GetField("session", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(bridge, session);
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(session, "status.json")), 10_000));
            Thread.Sleep(300);
            bridge.Poll();
            Assert.True(bridge.TelemetryFresh);

            // A phone command is taken and answered "unavailable"; other text is never sent.
            Assert.False(bridge.SendPhoneCommand("/call 12345").GetAwaiter().GetResult());
            Assert.False(File.Exists(Path.Combine(session, "command.json")));
            Assert.False(bridge.SendPhoneCommand("/kick 12345").GetAwaiter().GetResult());

            // Settings → bridge: without a licence nothing licensed goes out, plain values do, and the
            // fake nickname is the one the streamer card names. (The ESC menu keeps the worker wanted.)
            bridge.AdminEscEnabled = true;
            bridge.PinEnabled = true;
            BridgeSettings.Apply(new Settings { AutoSpawnEnabled = true, AutoSpawnDelay = 2.5, AutoSpawnPoint = "station", AutoReconnectEnabled = true }, null, bridge);
            using (var options = JsonDocument.Parse(File.ReadAllText(Path.Combine(session, "options.json"))))
            {
                var o = options.RootElement;
                Assert.Equal((false, false, false, false, true), (o.GetProperty("pin").GetBoolean(), o.GetProperty("autoSpawn").GetBoolean(),
                    o.GetProperty("autoReconnect").GetBoolean(), o.GetProperty("fishingAccess").GetBoolean(), o.GetProperty("adminEsc").GetBoolean()));
                Assert.Equal((2.5, "station", "Ivan Sidorov"), (o.GetProperty("spawnDelay").GetDouble(), o.GetProperty("spawnPoint").GetString(), o.GetProperty("streamerNickname").GetString()));
            }
            Assert.False(HarvestData.Allowed || MiningTelemetry.Shared.Enabled || FishingStatistics.CollectionEnabled);
            Assert.False(worker.HasExited);

            // The starter going away ends in Shutdown: the STOP file ends the worker.
            bridge.Shutdown();
            Assert.True(worker.WaitForExit(5000));
            Assert.False(bridge.TelemetryFresh);
        }
        finally { CefBridgeRuntime.Shared.AdminEscEnabled = false; if (!worker.HasExited) worker.Kill(); }
    }

    [Fact]
    public void ChatLog_AppendedLinesReachTheTrackersOnceEachInUtf8OrCodePage1251()
    {
        var game = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
        File.WriteAllText(Path.Combine(game, "amazing.exe"), "");
        var chat = Path.Combine(game, "chatlog.txt");
        // A line already in the log when it is first seen is not read.
        File.WriteAllText(chat, "[11:59:00] Вы хотите пить!\n", new UTF8Encoding(false));
        // The folder chosen on the general page is used after a restart: loading the settings hands it on.
        new Settings { GameDirectoryOverride = game }.Save();
        Settings.Load();
        var reader = new GameChatLogReader();
        var needs = PlayerNeeds.Shared;
        void Read() { SignIn("ROSE", "Chat_Reader"); reader.Poll(0); Thread.Sleep(1050); }
        Read();
        Assert.All(needs.Snapshot(), value => Assert.Null(value.Warning));

        File.AppendAllText(chat, "[12:00:00] Вы хотите пить!\n", new UTF8Encoding(false));
        Read();
        Assert.Equal("Вы хотите пить", needs.Snapshot()[3].Warning);
        int revision = needs.Revision;
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        File.AppendAllText(chat, "[12:00:01] Вы хотите есть!\r\n", Encoding.GetEncoding(1251));
        Read();
        Assert.Equal("Вы хотите есть", needs.Snapshot()[2].Warning);
        Read();
        Assert.Equal(revision + 1, needs.Revision);
        GameInstallation.Configure("");
    }

    static byte[] Chunk(uint type, params byte[][] parts) =>
        [.. BitConverter.GetBytes(type), .. BitConverter.GetBytes(parts.Sum(p => p.Length)), .. BitConverter.GetBytes(0x1803FFFFu), .. parts.SelectMany(p => p)];
    static byte[] Ints(params int[] values) => [.. values.SelectMany(BitConverter.GetBytes)];
    static byte[] Floats(params float[] values) => [.. values.SelectMany(BitConverter.GetBytes)];

    /// <summary>A D3D texture native: the 88-byte header, the optional palette, then each level's size and bytes.</summary>
    static byte[] Texture(uint platform, string name, uint raster, uint format, int width, int height, byte flags, byte[] palette, params byte[][] levels)
    {
        var header = new byte[88];
        BitConverter.GetBytes(platform).CopyTo(header, 0);
        Encoding.ASCII.GetBytes(name).CopyTo(header, 8);
        BitConverter.GetBytes(raster).CopyTo(header, 72);
        BitConverter.GetBytes(format).CopyTo(header, 76);
        BitConverter.GetBytes((ushort)width).CopyTo(header, 80);
        BitConverter.GetBytes((ushort)height).CopyTo(header, 82);
        (header[84], header[85], header[86], header[87]) = (32, (byte)levels.Length, 4, flags);
        return Chunk(0x15, Chunk(1, [.. header, .. palette, .. levels.SelectMany(level => Ints(level.Length).Concat(level))]), Chunk(3));
    }

    [Fact]
    public void CrateModels_ReadTheDffWithItsTxdTexturesAndRememberAnUnreadableModel()
    {
        // One frame moved 10 along x, one atomic, one textured triangle (file order b, a, material, c).
        byte[] frame = [.. Floats(1, 0, 0, 0, 1, 0, 0, 0, 1, 10, 0, 0), .. Ints(-1, 0)];
        byte[] body = [.. Ints(0x00010004, 1, 3, 1), .. Floats(0, 0, 1, 0, 0, 1), .. BitConverter.GetBytes((ushort)1), .. BitConverter.GetBytes((ushort)0),
            .. BitConverter.GetBytes((ushort)0), .. BitConverter.GetBytes((ushort)2), .. Floats(0, 0, 0, 2), .. Ints(1, 0), .. Floats(0, 0, 0, 1, 0, 0, 0, 1, 0)];
        byte[] material = Chunk(7, Chunk(1, [.. Ints(0), 255, 128, 0, 255, .. Ints(0, 1), .. Floats(1, 1, 1)]),
            Chunk(6, Chunk(1, Ints(0x1106)), Chunk(2, Encoding.ASCII.GetBytes("Wood\0\0\0\0")), Chunk(2, new byte[4]), Chunk(3)), Chunk(3));
        byte[] dff = Chunk(0x10, Chunk(1, Ints(1, 0, 0)), Chunk(0xE, Chunk(1, [.. Ints(1), .. frame]), Chunk(3)),
            Chunk(0x1A, Chunk(1, Ints(1)), Chunk(0xF, Chunk(1, body), Chunk(8, Chunk(1, Ints(1, -1)), material), Chunk(3))),
            Chunk(0x14, Chunk(1, Ints(0, 0, 5, 0)), Chunk(3)), Chunk(3));
        var palette = new byte[256 * 4];
        (palette[4], palette[5], palette[6], palette[7]) = (1, 2, 3, 4);
        // D3D9 8888 (BGRA in the file, alpha flag set), D3D8 DXT1, and a paletted one the model does not name.
        byte[] txd = Chunk(0x16, Chunk(1, Ints(3)),
            Texture(9, "WOOD", 0x500, 21, 2, 1, 1, [], [10, 20, 30, 40, 50, 60, 70, 80]),
            Texture(8, "metal", 0x200, 0, 4, 4, 1, [], new byte[8]),
            Texture(9, "leaf", 0x2500, 0, 2, 1, 0, palette, [1, 0]), Chunk(3));
        var folder = Directory.CreateDirectory(Path.Combine(root, "models")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "2041.dff"), dff);
        File.WriteAllBytes(Path.Combine(folder, "2041.txd"), txd);
        File.WriteAllBytes(Path.Combine(folder, "5449.dff"), dff);
        File.WriteAllBytes(Path.Combine(folder, "5449.txd"), txd[..^20]);
        CrateModels.Folder = folder;

        Assert.True(CrateModels.TryGet(2041, out var mesh));
        Assert.Equal([new(10, 0, 0), new(11, 0, 0), new(10, 1, 0)], mesh.Vertices);
        Assert.Equal((0, 1, 2, 0), Assert.Single(mesh.Faces));
        Assert.Equal(("wood", new Vector4(1, 128 / 255f, 0, 1)), (mesh.Materials[0].Texture, mesh.Materials[0].Color));
        var wood = mesh.Textures["wood"];
        Assert.Equal((2, 1, Vortice.DXGI.Format.R8G8B8A8_UNorm, true), (wood.Width, wood.Height, wood.Format, wood.Alpha));
        Assert.Equal([30, 20, 10, 40, 70, 60, 50, 80], wood.Mips.Single());
        Assert.Single(mesh.Textures);

        var all = CrateTexture.Read(Path.Combine(folder, "2041.txd"), ["metal", "LEAF"]);
        Assert.Equal((Vortice.DXGI.Format.BC1_UNorm, false, 8), (all["metal"].Format, all["metal"].Alpha, all["metal"].Mips[0].Length));
        Assert.Equal([1, 2, 3, 4, 0, 0, 0, 0], all["leaf"].Mips[0]);
        // A cut dictionary fails the model, which then stays absent without another read.
        Assert.Throws<InvalidDataException>(() => CrateTexture.Read(Path.Combine(folder, "5449.txd"), ["wood"]));
        Assert.False(CrateModels.TryGet(5449, out _));
        File.WriteAllBytes(Path.Combine(folder, "5449.txd"), txd);
        Assert.False(CrateModels.TryGet(5449, out _));
        Assert.False(CrateModels.TryGet(12730, out _));
    }

    [Fact]
    public void OverlayMarks_FollowTheZoneTheModesAndTheRulesAndProjectInFrontOnly()
    {
        var settings = new Settings();
        var arena = CannibalZone.Center;
        GameObject crate = new(2041, arena + new Vector3(200, 0, 0), 200), medkit = new(11667, arena, 5), totem = new(12296, arena, 6), site = new(-300051, arena, 10), digit = new(18063, arena, 7);
        settings.QuestMarkerModes["cannibal:12296"] = 0;
        List<OverlayMark> Arena() => OverlayMarks.Select([crate, medkit, totem, site, digit], arena, settings, _ => false, o => o.Id == 11667);
        var marks = Arena();
        Assert.Equal([11667, -300051, 18063], marks.Select(m => m.Badge));
        Assert.Equal([true, false, false], marks.Select(m => m.Faded));
        // A crate past the crate distance shows only when crates are set to "always".
        settings.QuestMarkerModes["cannibal:12331"] = 2;
        Assert.Equal([2041, 11667, -300051, 18063], Arena().Select(m => m.Badge));
        settings.CannibalShowMarkers = false;
        Assert.Empty(Arena());

        // In the main world only the enabled rules, within range and the pumpkin switch.
        var player = new Vector3(0, 0, 10);
        GameObject pumpkin = new(3227, player + new Vector3(5, 0, 0), 5), far = new(3227, player + new Vector3(700, 0, 0), 700);
        settings.Objects = [new ObjectRule { Id = 3227 }];
        Assert.Equal([5f], OverlayMarks.Select([pumpkin, far], player, settings, _ => false, _ => false).Select(m => m.Distance));
        Assert.Empty(OverlayMarks.Select([pumpkin], player, settings, o => o.Id == 3227, _ => false));
        settings.ShowPumpkinAnomalies = false;
        Assert.Empty(OverlayMarks.Select([pumpkin], player, settings, _ => false, _ => false));
        GameObject monster = new(2893, player + new Vector3(50, 0, 0), 50);
        Assert.Equal([2893], OverlayMarks.Select([monster], player, settings, _ => false, _ => false).Select(m => m.Badge));

        // A side world's page mode: 0 hides what the rules show, 2 shows what they leave out; the trap by the player's side.
        GameObject boards = new(12423, ShipZone.Center, 5), enemy = monster with { Position = ShipZone.Center }, generator = new(2290, TrapZone.Center, 5);
        settings.QuestMarkerModes["ship:enemies"] = 0;
        Assert.Empty(OverlayMarks.Select([boards, enemy], ShipZone.Center, settings, _ => false, _ => false));
        settings.QuestMarkerModes["ship:boards"] = 2;
        Assert.Equal([12423], OverlayMarks.Select([boards, enemy], ShipZone.Center, settings, _ => false, _ => false).Select(m => m.Badge));
        settings.QuestMarkerModes["trap:killer:generator"] = 0;
        Assert.Empty(OverlayMarks.Select([generator], TrapZone.Center, settings, _ => false, _ => false, killer: true));
        Assert.Single(OverlayMarks.Select([generator], TrapZone.Center, settings, _ => false, _ => false));

        // The TV search's target is marked near the well while the TV is carried, and not otherwise.
        GameObject tvTarget = new(TvSignalSearch.MarkerId, WellBoundary.Center, 10);
        Assert.Equal([TvSignalSearch.MarkerId], OverlayMarks.Select([tvTarget], WellBoundary.Center, settings, _ => false, _ => false, heldTool: 10281).Select(m => m.Badge));
        Assert.Empty(OverlayMarks.Select([tvTarget], WellBoundary.Center, settings, _ => false, _ => false));

        // x/z and y/z from 0 to 1 span the area; behind the camera or off the area there is no point.
        float[] camera = [1, 0, 0, 0, 0, 1, 0, 0, .5f, .5f, 1, 0, 0, 0, 0, 1];
        Assert.Equal(new System.Drawing.PointF(960, 540), OverlayMarks.Project(new(0, 0, 10), camera, 1920, 1080));
        Assert.Null(OverlayMarks.Project(new(0, 0, -10), camera, 1920, 1080));
        Assert.Null(OverlayMarks.Project(new(100, 0, 10), camera, 1920, 1080));
    }

    [Fact]
    public void RotatingPumpkins_SpinOnlyWhileTheHeadingTurnsInPlace()
    {
        var pumpkins = new RotatingPumpkins();
        var at = new Vector3(50, 50, 10);
        // The first sample, a turn, the second after it, and over a second of standing still.
        Assert.Equal([false, true, true, false], new[] { (0f, 0L), (.5f, 100L), (.5f, 900L), (.5f, 1200L) }.Select(s => pumpkins.Observe(1, at, s.Item1, s.Item2)));
        // A whole turn is the same heading; a move of over 2 units or a gap of over 1.5 s starts over.
        Assert.False(pumpkins.Observe(1, at, .5f + 2 * MathF.PI, 1300));
        Assert.False(pumpkins.Observe(1, at + new Vector3(3, 0, 0), 1f, 1400));
        Assert.False(pumpkins.Observe(1, at + new Vector3(3, 0, 0), 2f, 3000));
        Assert.True(pumpkins.Observe(1, at + new Vector3(3, 0, 0), 3f, 3100));
        Assert.False(pumpkins.Observe(1, at + new Vector3(3, 0, 0), float.NaN, 3200));
        Assert.False(pumpkins.Observe(1, at + new Vector3(3, 0, 0), 4f, 3300));
    }

    [Fact]
    public void CannibalLives_WhisperNoticesAndBodiesTakeLivesUntilANewGame()
    {
        CannibalCharacters.Observe(JsonSerializer.SerializeToElement(new object[]
            { new { model = 301, player = "Cook_Player", role = "Повар" }, new { model = 302, player = "Butcher_Player", role = "Мясник" } }));
        CannibalZone.ObserveArea(-1);
        CannibalLifeTracker.ObservePosition(CannibalZone.Center, 9001);
        object Notice(int id, double secondsAgo, string text) => new { id, @event = "cef_notifications_show", time = DateTimeOffset.Now.AddSeconds(-secondsAgo).ToString("o"), text };
        void See(params object[] notices) { foreach (var notice in notices) CannibalLifeTracker.Observe("s", JsonSerializer.SerializeToElement(notice)); }

        See(Notice(1, 10, "[Шёпот] Повар погиб."));
        // The same notice again, a repeat within 2 s, an old notice and another role's text take nothing.
        See(Notice(1, 10, "[Шёпот] Повар погиб."), Notice(2, 9, "[Шепот] Повар погиб."), Notice(3, 30, "[Шёпот] Повар погиб."), Notice(4, 5, "Повар погиб"));
        Assert.Equal(1, CannibalLifeTracker.Lives(301));
        See(Notice(5, 4, "[Шепот] Повар погиб!"));
        Assert.True(CannibalLifeTracker.IsGhost(301));
        CannibalLifeTracker.ObserveBody(302, "body-1");
        CannibalLifeTracker.ObserveBody(302, "body-1");
        Assert.Equal(1, CannibalLifeTracker.Lives(302));
        // Another game process starts every character with two lives again.
        CannibalLifeTracker.ObservePosition(CannibalZone.Center, 9002);
        Assert.Equal((2, 2), (CannibalLifeTracker.Lives(301), CannibalLifeTracker.Lives(302)));
    }
}
