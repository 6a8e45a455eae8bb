using System.Drawing;
using System.Numerics;
using Timer = System.Windows.Forms.Timer;

namespace ValviNor;

// The frame loop (outside demo mode): every 40 ms the game is read (GameReader), the bridge polled and
// synced, the trackers fed, the HUD overlays ticked and the game overlay drawn.
public sealed partial class MainWindow
{
    GameReader? gameReader;
    FishingOverlay? fishingOverlay;
    MiningOverlay? miningOverlay;
    PortalAutoInteract? portalKeys;
    readonly GameChatLogReader chatLog = new();
    readonly StreamerAccessories accessories = new();
    readonly PortalTransitionTracker portalTransitions = new();
    readonly CorpseSearchTracker corpses = new();
    readonly StickPickupTracker sticks = new();
    readonly CannibalCode codeDigits = new();
    readonly RotatingPumpkins pumpkins = new();
    readonly MonsterLifeTracker monsters = new();
    readonly DrowningQuest drowning = new();
    readonly TvDeliveryTracker tvDelivery = new();
    readonly TvSignalSearch tvSearch = new();
    readonly QuestSoundListener questSounds = new();
    readonly HashSet<uint> spinningPumpkins = [], deadMonsters = [];
    int frameId;
    long? inscriptionSequence;
    Vector3? previousPlayer;
    string? previousZone;
    bool wasDead;

    partial void StartFrameLoop()
    {
        gameReader = new GameReader();
        fishingOverlay = new FishingOverlay();
        miningOverlay = new MiningOverlay();
        // PortalAutoInteract presses Space, then Enter, in the game (VK 0x20 and 0x0D).
        portalKeys = new(down => PressKey(0x20, down), down => PressKey(0x0D, down));
        overlayView = overlay;
        overlayWriter = overlay;
        ApplyStreamerNow();
        var loop = new Timer { Interval = 40 };
        loop.Tick += (_, _) => FrameTick();
        Shown += (_, _) => loop.Start();
        FormClosed += (_, _) =>
        {
            loop.Dispose();
            // Access ended or changed: what the licence turned on in the bridge goes off with the loop.
            BridgeSettings.Apply(settings, null, CefBridgeRuntime.Shared);
            portalKeys.Stop();
            gameReader.Dispose();
            accessories.Dispose();
            fishingOverlay.Dispose();
            miningOverlay.Dispose();
        };
    }

    static void PressKey(byte key, bool down) => Native.keybd_event(key, 0, down ? 0u : 2u, 0);

    void FrameTick()
    {
        if (closing || gameReader is null) return;
        long now = Environment.TickCount64;
        GameFrame frame;
        // The game may exit between the reader's checks.
        try { frame = gameReader.Poll(settings); }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { frame = new(0, [], null, "Игра не найдена", null, null, null, null, null, null); }
        latestFrame = frame;
        frameTimestamp = now;
        frameId = frameId % int.MaxValue + 1;
        var bridge = CefBridgeRuntime.Shared;
        if (frameId % 25 == 1) BridgeSettings.Apply(settings, displayedLicense, bridge);
        if (TrapZone.Contains(frame.PlayerPosition)) { bridge.PlayerIsKiller = BossModels.IsTrackedPed(frame.LocalPlayerModel); bridge.PlayerStateAt = now; }
        bridge.Poll();
        bridge.ObserveContext(frame);
        adminEsc.Tick(settings.AdminEscEnabled);
        chatLog.Poll(frame.GameProcessId);
        DigitMarkers.SetGameProcess(frame.GameProcessId);
        // The game may be gone by the time the accessories open it.
        try { accessories.Tick(frame.GameProcessId, settings.StreamerMode && settings.StreamerHideAccessories); }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException) { }
        ObserveFrame(frame, now);
        fishingOverlay!.Tick(frame, displayedLicense?.HasFishingAccess == true, boatMode: settings.FishingBoatMode, scalePercent: settings.OverlayScalePercent);
        miningOverlay!.Tick(frame, displayedLicense?.HasMiningAccess == true, settings.OverlayScalePercent);
        TickRelogHotkeys(now);
        RequestDirectMapRender(frameId);
    }

    /// <summary>Feeds the trackers that take frames; a portal transition goes to the statistics sync, or waits for BindLicense.</summary>
    void ObserveFrame(GameFrame frame, long now)
    {
        var player = frame.PlayerPosition;
        var transition = portalTransitions.Observe(frame, now);
        if (transition is not null)
        {
            if (statisticsSync is { } sync) sync.RecordPortalTransition(transition);
            else pendingPortalTransition = transition;
        }
        if (statisticsSync is { } statistics) foreach (var seen in portalTransitions.DrainSightings()) statistics.RecordPortalTransition(seen);
        bool shipEntry = ShipZone.ResetForNewEntry(settings, player, previousPlayer);
        if (shipEntry) Save();
        previousPlayer = player;
        if (frame.PlayerDead && !wasDead) { drowning.ResetAfterDeath(frame.InscriptionSequence ?? 0); corpses.ResetAfterDeath(); sticks.Cancel(); }
        wasDead = frame.PlayerDead;
        var zone = RunStatistics.Zone(frame);
        if (zone != previousZone)
        {
            // Each entry into a side world starts its quests over.
            if (OverlayRange.NearWell(player)) { tvDelivery.Reset(); tvSearch.Reset(); drowning.Reset(); inscriptionSequence = null; }
            codeDigits.Reset(); pumpkins.Clear(); monsters.Clear();
            previousZone = zone;
        }
        // A new inscription sets a new target minute (and drops an old jump), so it is read once per sequence.
        if (frame.Inscription is not null && frame.InscriptionSequence != inscriptionSequence)
        {
            inscriptionSequence = frame.InscriptionSequence;
            drowning.SetInscription(frame.Inscription, frame.Clock, frame.InscriptionSequence ?? 0);
        }
        if (frame.InWell) drowning.WellEntered(player, frame.Clock, now);
        tvDelivery.Observe(frame, now);
        if (frame.CleanGroundStage is { } stage)
        {
            tvDelivery.ObserveCleanGround(frame, stage, now);
            if (player is { } at) tvSearch.Observe(stage, at, "clean-ground", now);
        }
        // The quest sounds heard since the last frame go to the quest each one ends, or to the code-lock counts.
        if (OverlayRange.TrackQuestAudio(player))
            foreach (var sound in questSounds.Drain())
                switch (sound)
                {
                    case QuestSound.TvRune: tvDelivery.Rune(now); break;
                    case QuestSound.WellBottom: drowning.Confirm(frame.Clock, frame.GroundHeight, true); break;
                    case QuestSound.CodeLockSuccess: pinSounds.Successes++; break;
                    case QuestSound.CodeLockError: pinSounds.Errors++; break;
                }
        corpses.Observe(frame, now);
        if (sticks.Observe(settings, frame, now)) Save();
        codeDigits.Observe(frame);
        CannibalZone.ObserveArea(frame.Area ?? -1);
        CannibalRoleTracker.Observe(frame, now);
        CannibalLifeTracker.ObservePosition(player, frame.GameProcessId);
        MiningTelemetry.Shared.Observe(frame, now);
        spinningPumpkins.Clear();
        deadMonsters.Clear();
        foreach (var o in frame.Objects)
        {
            if (o.Id == RotatingPumpkins.Model && o.ModelTransform is { } pose && pumpkins.Observe(o.EntityAddress, o.Position, MathF.Atan2(pose.M12, pose.M11), now))
                spinningPumpkins.Add(o.EntityAddress);
            if (MonsterModels.Contains(o.Id) && !monsters.Alive(o.EntityAddress, o.Id, o.IsLying)) deadMonsters.Add(o.EntityAddress);
        }
        pumpkins.Prune(now);
        RunStatistics.Shared.Observe(frame, tvDelivery.Completed && drowning.Completed, false, false, transition is not null || shipEntry);
        portalKeys!.Tick(frame, displayedLicense?.HasModuleAccess == true && overlay.DisplayEnabled && frame.Window != 0 && Native.GetForegroundWindow() == frame.Window &&
            !frame.TextInputOpen && !frame.Paused && !frame.PlayerDead, now);
    }

    /// <summary>Hands the overlay switch, the gamepad offset and a fresh render to the overlay.</summary>
    void WriteOverlayState()
    {
        overlay.HudOffset = fixedGamepadOffset;
        overlay.DisplayEnabled = settings.OverlayEnabled;
        RequestDirectMapRender(frameId);
    }

    /// <summary>
    /// Draws the frame with this id over the game; GameFrame.NoFrameId, or a frame that is no longer the
    /// latest, clears the overlay. Nothing is drawn before the frame loop runs (demo mode).
    /// </summary>
    void RequestDirectMapRender(int frameId)
    {
        if (overlayWriter is null) return;
        if (frameId == GameFrame.NoFrameId || frameId != this.frameId || latestFrame is not { } frame) { overlay.Clear(); return; }
        var player = frame.PlayerPosition;
        bool arena = CannibalZone.Contains(player);
        List<GameObject> objects = arena ? [.. codeDigits.WithRememberedDigits(frame), .. CannibalFuelSite.Markers(player)] : [.. frame.Objects];
        // Outside the arena the TV search's two areas stand as objects with its marker ids.
        if (!arena)
            foreach (var (id, spot) in new[] { (TvSignalSearch.MarkerId, tvSearch.Target), (TvSignalSearch.AlternateMarkerId, tvSearch.AlternateTarget) })
                if (spot is { } at) objects.Add(new(id, at, player is { } p ? Vector3.Distance(p, at) : 0));
        var marks = OverlayMarks.Select(objects, player, settings,
            o => deadMonsters.Contains(o.EntityAddress) && MonsterModels.Contains(o.Id) || o.Id == RotatingPumpkins.Model && !spinningPumpkins.Contains(o.EntityAddress),
            corpses.Searched, CefBridgeRuntime.Shared.PlayerIsKiller, frame.HeldToolId);
        // Posed peds, and in the arena the crates within the crate distance, are drawn as models.
        var models = frame.Objects.Where(o => o.PedPose is not null || arena && settings.CannibalShowMarkers && CannibalZone.IsCrate(o.Id) &&
            o.ModelTransform is not null && o.Distance <= settings.CannibalCrateDistance).ToArray();
        Action<Graphics>? hud = null;
        string hudKey = "";
        if (OverlayRange.NearWell(player))
        {
            string status = drowning.Status(frame.Clock);
            hudKey = $"well:{tvDelivery.Completed}:{drowning.Completed}:{settings.StickCount}:{status}";
            hud = g =>
            {
                int x = 0;
                foreach (var (icon, done) in new[] { ("marker_tv", tvDelivery.Completed), ("marker_well_open", drowning.Completed), ("marker_branch", settings.StickCount >= 4) })
                { g.DrawImage(overlay.QuestBadges.Get(icon, done), x, 0, 64, 64); x += 72; }
                // Unsmoothed text: a blended edge would take on the layer's key colour.
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                using var font = new Font("Segoe UI", 13, FontStyle.Bold, GraphicsUnit.Pixel);
                g.DrawString($"{status} · веточки {settings.StickCount} из 4", font, Brushes.White, 0, 72);
            };
        }
        else if (ShipZone.Contains(player))
        {
            string digits = codeDigits.Digits;
            hudKey = "ship:" + digits;
            hud = g => ShipQuestCard.Draw(g, digits.Length >= 4, digits);
        }
        overlay.Render(frame.Window, frame.Camera, marks, models, hud, hudKey, settings.OverlayScalePercent / 100f);
    }
}
