/*
 * Hosts a WPF settings shell inside this WinForms window and builds its settings cards. It also
 * controls the audio of the game processes "amazing" and "amazing_cef" through the Windows Core
 * Audio API via NAudio. A 400 ms timer mutes game sessions while another window is in front. Each
 * session's original mute flag is kept in a dictionary and written to a JSON recovery file, so a
 * later run can restore it. A second timer reapplies a chosen volume to sessions under the game
 * folder, while a 600 ms sync timer registers the overlay hotkey, updates the distance readout and
 * polls the harvest and fishing hotkeys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using NAudio.CoreAudioApi;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Forms.CheckBox;
using Color = System.Drawing.Color;
using Control = System.Windows.Forms.Control;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Panel = System.Windows.Forms.Panel;
using Size = System.Drawing.Size;
using Timer = System.Windows.Forms.Timer;
namespace ValviNor;

public sealed partial class MainWindow : Form
{
    /// <summary>
    /// Builds the game-folder card. The text shows the override path when one is set, otherwise the
    /// detected root or the status text. One button pins a folder and the other returns to
    /// automatic detection.
    /// </summary>
    internal UIElement CreateGameFolderSettings()
    {
        var content = Stack();
        gameFolderText = new TextBlock
        {
            Text = settings.GameDirectoryOverride.Length > 0 ? settings.GameDirectoryOverride : GameInstallation.Root ?? GameInstallation.Status,
            FontSize = 11, Foreground = Brush("#9299AD"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16)
        };
        content.Children.Add(gameFolderText);

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var choose = new Button { Content = "Указать папку", Margin = new Thickness(0, 0, 10, 0) };
        choose.Click += (_, _) =>
        {
            // The dialog is disposed when the click handler ends, because of the using
            // declaration.
            using var dialog = new FolderBrowserDialog
            {
                Description = "Выберите папку игры с amazing.exe или amazing_cef",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = false
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The path FindRoot returns is stored, not the raw selection. A null result leaves the
            // existing override and configuration untouched and only shows the error text.
            var root = GameInstallation.FindRoot(dialog.SelectedPath);
            if (root is null)
            {
                gameFolderText.Text = "В выбранной папке не найдены amazing.exe или amazing_cef. Укажите папку установленной игры.";
                return;
            }
            // Order matters: store the override, reconfigure the installation, drop the cached
            // marker path, re-observe with the current game process id (0 without a frame), then
            // save, so the text shown afterwards reflects the new root.
            settings.GameDirectoryOverride = root;
            GameInstallation.Configure(root);
            DigitMarkers.InvalidateGamePath();
            GameInstallation.Observe(latestFrame?.GameProcessId ?? 0);
            Save();
            gameFolderText.Text = GameInstallation.Root ?? GameInstallation.Status;
        };
        var reset = new Button { Content = "Определять автоматически" };
        reset.Click += (_, _) =>
        {
            // An empty override means none is set, so the card text falls back to the detected
            // root or status.
            settings.GameDirectoryOverride = "";
            GameInstallation.Configure("");
            DigitMarkers.InvalidateGamePath();
            GameInstallation.Observe(latestFrame?.GameProcessId ?? 0);
            Save();
            gameFolderText.Text = GameInstallation.Root ?? GameInstallation.Status;
        };
        actions.Children.Add(choose);
        actions.Children.Add(reset);
        content.Children.Add(actions);

        var heading = Stack();
        heading.Children.Add(new TextBlock { Text = "Папка игры", FontSize = 18, FontWeight = FontWeights.SemiBold });
        heading.Children.Add(new TextBlock { Text = "Выбранная папка сохраняется и используется после перезапуска. Из неё загружаются изображения скинов и чатлог.",
            TextWrapping = TextWrapping.Wrap, Foreground = ValviNor.UI.AppTheme.Token("Muted"), Margin = new Thickness(0, 10, 0, 18) });
        heading.Children.Add(content);
        return new Border { Child = heading, Padding = new Thickness(22), CornerRadius = new CornerRadius(12),
            Background = ValviNor.UI.AppTheme.Token("Card"), BorderBrush = ValviNor.UI.AppTheme.Token("Line"),
            BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 20) };
    }

    /// <summary>
    /// Disposes the mute timer, then runs one tick with recoveringAudio set. That makes shouldMute
    /// false for every session, so each recorded original mute is restored and removed from the
    /// recovery file. The finally clears the flag again even if the tick throws.
    /// </summary>
    void StopBackgroundAudio()
    {
        backgroundMuteTimer?.Stop();
        backgroundMuteTimer?.Dispose();
        backgroundMuteTimer = null;
        if (!demoMode)
        {
            recoveringAudio = true;
            try { BackgroundAudioTick(); }
            finally { recoveringAudio = false; }
        }
        // Only stopped here; the FormClosed handler from InitializeGameVolume disposes it.
        gameVolumeTimer.Stop();
    }

    /// <summary>
    /// Recomputed on every access, under the user's LocalApplicationData folder.
    /// </summary>
    string AudioRecoveryFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenravia", "Dev", "audio-mute-recovery.json");

    /// <summary>
    /// Writes to a .tmp file and then moves it over the target with overwrite. A failure mid-write
    /// therefore leaves the previous recovery file whole instead of truncated.
    /// </summary>
    void SaveAudioRecovery()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AudioRecoveryFile)!);
        var temp = AudioRecoveryFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(audioMuteOriginal));
        File.Move(temp, AudioRecoveryFile, true);
    }

    /// <summary>
    /// Visits every session on every active render endpoint and decides whether that session should
    /// be muted. Only sessions owned by the two game processes are touched.
    /// </summary>
    void BackgroundAudioTick()
    {
        if (demoMode) return;
        try
        {
            // If the foreground process cannot be opened, foreground stays null and only the pid
            // comparison below applies.
            Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out var foregroundPid);
            string? foreground = null;
            try { using var process = Process.GetProcessById(foregroundPid); foreground = process.ProcessName; } catch { }
            // Restored keys are removed after the loops, so the file is rewritten once per tick
            // rather than once per session.
            var restoredSessions = new HashSet<string>();
            using var enumerator = new MMDeviceEnumerator();
            foreach (var endpoint in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            using (endpoint)
            {
                var sessions = endpoint.AudioSessionManager.Sessions;
                for (var index = 0; index < sessions.Count; index++)
                using (var session = sessions[index])
                try
                {
                    // Throws for exited or inaccessible processes; the catch below skips that
                    // session.
                    using var gameProcess = Process.GetProcessById((int)session.GetProcessID);
                    if (gameProcess.ProcessName is not "amazing" and not "amazing_cef") continue;
                    // The key joins the endpoint id with the session identifier, so the same game
                    // on two devices gets two entries.
                    var sessionId = endpoint.ID + session.GetSessionIdentifier;
                    // Muting also needs the feature switches on and the window not closing or
                    // recovering. Example: the game is pid 500 and the browser is in front, so
                    // foregroundPid differs and shouldMute is true.
                    var shouldMute = SessionAllowed && settings.BackgroundFocusEnabled && foregroundPid != gameProcess.Id && !closing && !recoveringAudio;
                    // Any game process in front, such as the CEF helper with another pid, keeps
                    // every game session unmuted.
                    if (foreground is "amazing" or "amazing_cef") shouldMute = false;
                    if (shouldMute)
                    {
                        // The original is recorded only once, so later ticks never overwrite it
                        // with the already-muted state. If the file cannot be saved, the entry is
                        // dropped and the session is left alone, so no mute is applied without a
                        // persisted record.
                        if (!audioMuteOriginal.ContainsKey(sessionId))
                        {
                            audioMuteOriginal[sessionId] = session.SimpleAudioVolume.Mute;
                            try { SaveAudioRecovery(); } catch { audioMuteOriginal.Remove(sessionId); continue; }
                        }
                        // With BackgroundGameAudioEnabled set, Mute is forced false; the session
                        // stays tracked and its original value returns later.
                        session.SimpleAudioVolume.Mute = !settings.BackgroundGameAudioEnabled;
                    }
                    else if (audioMuteOriginal.TryGetValue(sessionId, out var original))
                    {
                        session.SimpleAudioVolume.Mute = original;
                        restoredSessions.Add(sessionId);
                    }
                }
                catch { }
            }
            // The file is saved only when something was restored, and keys for sessions that no
            // longer exist remain.
            if (restoredSessions.Count > 0) { foreach (var sessionId in restoredSessions) audioMuteOriginal.Remove(sessionId); SaveAudioRecovery(); }
        }
        catch { }
    }
    /// <summary>
    /// Clamps the stored volume to 1..100 and treats only values other than 100 as controlled.
    /// Example: 0 becomes 1 and is controlled, while 150 becomes 100 and the volume timer leaves
    /// sessions alone.
    /// </summary>
    void InitializeGameVolume()
    {
        if (demoMode) return;
        settings.GameVolumePercent = Math.Clamp(settings.GameVolumePercent, 1, 100);
        gameVolumeControlled = settings.GameVolumePercent != 100;
        try
        {
            // A leftover recovery file means an earlier run left sessions muted. Its entries are
            // loaded and one recovering tick restores those sessions that still exist.
            if (File.Exists(AudioRecoveryFile))
            {
                if (JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(AudioRecoveryFile)) is { } savedMutes)
                    foreach (var mute in savedMutes) audioMuteOriginal[mute.Key] = mute.Value;
                recoveringAudio = true;
                BackgroundAudioTick();
                recoveringAudio = false;
            }
        }
        catch { recoveringAudio = false; }
        // Created now but started only on Shown, so no muting happens before the window appears.
        var muteTimer = new Timer { Interval = 400 };
        backgroundMuteTimer = muteTimer;
        muteTimer.Tick += (_, _) => { if (!demoMode) BackgroundAudioTick(); };
        Shown += (_, _) => { muteTimer.Start(); };
        // Disposes the timer, then runs a final tick. With closing set, shouldMute is false and
        // every recorded original is put back.
        FormClosed += (_, _) => { muteTimer.Dispose(); BackgroundAudioTick(); };
        // Ticks do nothing until the volume is controlled, which is either set at startup or set
        // by the slider.
        gameVolumeTimer.Tick += (_, _) => { if (gameVolumeControlled && !demoMode) ApplyGameVolume(); };
        Shown += (_, _) => { if (!demoMode) gameVolumeTimer.Start(); };
        FormClosed += (_, _) => gameVolumeTimer.Dispose();
    }

    /// <summary>
    /// Collects the folders of every running "amazing" executable. It then sets the volume of each
    /// audio session whose executable path lies under one of those folders, so helpers in the same
    /// tree get it too.
    /// </summary>
    void ApplyGameVolume()
    {
        try
        {
            var gameFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var process in Process.GetProcessesByName("amazing"))
                using (process)
                try
                {
                    // MainModule throws for processes that are protected or have exited; these are
                    // skipped.
                    if (process.MainModule?.FileName is { } path) gameFolders.Add(Path.GetDirectoryName(path)!);
                }
                catch { }
            // With no game running, no audio device is enumerated.
            if (gameFolders.Count == 0) return;
            using var enumerator = new MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            using (device)
            {
                var sessions = device.AudioSessionManager.Sessions;
                for (var index = 0; index < sessions.Count; index++)
                using (var session = sessions[index])
                try
                {
                    // Process id 0 is the system sounds session.
                    if (session.GetProcessID == 0) continue;
                    using var process = Process.GetProcessById((int)session.GetProcessID);
                    // The separator is appended so that a folder like C:\Game does not match
                    // C:\Game2\x.exe.
                    if (process.MainModule?.FileName is not { } path || !gameFolders.Any(folder => path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) continue;
                    // The percentage becomes the 0..1 scalar the mixer expects, for example 35
                    // becomes 0.35f.
                    session.SimpleAudioVolume.Volume = Math.Clamp(settings.GameVolumePercent, 1, 100) / 100f;
                }
                catch (Exception sessionFailure) when (sessionFailure is System.ComponentModel.Win32Exception or ArgumentException or InvalidOperationException or COMException) { }
            }
        }
        catch (Exception failure) when (failure is COMException or InvalidOperationException) { }
    }

    /// <summary>
    /// The slider snaps to whole percentages from 1 to 100. Each change marks the volume as
    /// controlled, even a move back to 100, so the timer keeps enforcing the value. The value is
    /// applied at once and saved.
    /// </summary>
    void BuildGameVolumeSettings()
    {
        var content = Stack();
        var label = new TextBlock { Text = $"Громкость: {settings.GameVolumePercent}%", FontSize = 13, Foreground = Brush("#DDE5F3") };
        var slider = new Slider { Minimum = 1, Maximum = 100, Value = Math.Clamp(settings.GameVolumePercent, 1, 100), TickFrequency = 1, IsSnapToTickEnabled = true, Margin = new Thickness(0, 12, 0, 0) };
        AutomationProperties.SetName(slider, "Громкость игры в процентах");
        slider.ValueChanged += (_, _) =>
        {
            if (demoMode) return;
            // Rounded before the cast, so a value of 49.6 gives 50 rather than 49.
            settings.GameVolumePercent = (int)Math.Round(slider.Value);
            label.Text = $"Громкость: {settings.GameVolumePercent}%";
            gameVolumeControlled = true;
            ApplyGameVolume();
            Save();
        };
        content.Children.Add(label);
        content.Children.Add(slider);
        AddCard("Громкость игры", "Регулирует звук игры через микшер Windows. 1–100%. При отключённом звуке распознавание результатов кодового замка может не работать.", content);
    }

    /// <summary>
    /// Builds a modifier mask from the high bit (0x8000) of GetAsyncKeyState: Alt=1, Ctrl=2,
    /// Shift=4, Win=8. The mask must equal the hotkey's modifiers exactly. Example: a Ctrl+Shift
    /// hotkey (6) does not fire while Alt is also held, because the mask is then 7.
    /// </summary>
    void TickHarvestHotkeys(long now)
    {
        var harvest = HarvestData.Shared.Current;
        var down = (Native.GetAsyncKeyState((int)Keys.Menu) & 0x8000) != 0 ? 1 : 0;
        down |= (Native.GetAsyncKeyState((int)Keys.ControlKey) & 0x8000) != 0 ? 2 : 0;
        down |= (Native.GetAsyncKeyState((int)Keys.ShiftKey) & 0x8000) != 0 ? 4 : 0;
        down |= ((Native.GetAsyncKeyState((int)Keys.LWin) | Native.GetAsyncKeyState((int)Keys.RWin)) & 0x8000) != 0 ? 8 : 0;
        // Pass 0 handles the selection hotkey and pass 1 the sale hotkey, each with its own slot
        // in harvestKeysDown.
        for (var selection = 0; selection < 2; selection++)
        {
            var hotkey = selection == 0 ? harvest.SelectionHotkey : harvest.SaleHotkey;
            // Only virtual-key codes 1..254 are polled; 0 means no key is assigned.
            var pressed = hotkey.Key > 0 && hotkey.Key < 255 && (Native.GetAsyncKeyState(hotkey.Key) & 0x8000) != 0 && down == hotkey.Modifiers;
            // Fires only on the change from released to pressed. The stored state is updated even
            // when the guards below skip, so a key held through a skip does not fire later.
            var changed = pressed && !harvestKeysDown[selection];
            harvestKeysDown[selection] = pressed;
            // Also requires a game frame less than 1000 ms old, with the game window in front and
            // not minimized.
            if (!changed || closing || !HarvestData.Allowed || latestFrame is not { } game || game.Window == 0 || now - frameTimestamp >= 1000 ||
                Native.GetForegroundWindow() != game.Window || Native.IsIconic(game.Window)) continue;
            // When harvest is off, a press always turns the flag on; when it is on, the press
            // flips the flag. Example: Enabled true and Select true gives Select false, and
            // Enabled then follows Confirm.
            if (selection == 0) harvest.Select = !harvest.Enabled || !harvest.Select;
            else harvest.Confirm = !harvest.Enabled || !harvest.Confirm;
            harvest.Enabled = harvest.Select || harvest.Confirm;
            HarvestData.Shared.Save();
        }
    }

    /// <summary>
    /// Can run only once, after BuildSettingsMenu has created the shell; a second call throws. It
    /// detaches the shell from the Viewbox and the ElementHost so another host can parent it. NaN
    /// sizes let it size to its new container.
    /// </summary>
    internal ValviNor.UI.HarvestShell DetachForLauncher()
    {
        if (harvestMenu is null || embeddedInLauncher) throw new InvalidOperationException("Module UI is not available");
        embeddedInLauncher = true;
        // Single throws unless exactly one ElementHost is among the form's direct controls.
        var host = Controls.OfType<System.Windows.Forms.Integration.ElementHost>().Single();
        if (host.Child is Viewbox viewbox) viewbox.Child = null;
        host.Child = null;
        harvestMenu.Width = double.NaN;
        harvestMenu.Height = double.NaN;
        harvestMenu.SetEmbedded();
        return harvestMenu;
    }

    /// <summary>
    /// May be called repeatedly. Account binding and Sync run on every valid call, and the Sync
    /// task is not awaited. Phone book, notifications and statistics sync are created only once,
    /// guarded by null checks, and each is disposed on FormClosed.
    /// </summary>
    internal void BindLicense(LicenseClient license)
    {
        displayedLicense = license;
        if (!demoMode && license.IsValid)
        {
            SmsDialogs.Shared.BindAccount(license.StatisticsLicenseId);
            GameHistory.Shared.BindAccount(license.StatisticsLicenseId);
            HarvestData.Shared.BindAccount(license.StatisticsLicenseId);
            _ = HarvestData.Shared.Sync(license);
        }
        if (!demoMode && phoneBookSync is null)
        {
            phoneBookSync = new PhoneBookSync(license);
            FormClosed += (_, _) => phoneBookSync.Dispose();
            var notifications = new PersonalNotifications(license);
            FormClosed += (_, _) => notifications.Dispose();
        }
        if (!demoMode && license.HasModuleAccess && statisticsSync is null)
        {
            statisticsSync = new StatisticsSync(license, this);
            FormClosed += (_, _) => statisticsSync.Dispose();
        }
        // A pending portal transition is consumed here even when no statistics sync exists, in
        // which case it is dropped.
        if (pendingPortalTransition is { } transition)
        {
            statisticsSync?.RecordPortalTransition(transition);
            pendingPortalTransition = null;
        }
        harvestMenu?.UpdateLicense(license.IsValid, license.RemainingDescription);
    }

    /// <summary>
    /// Window size is the screen working area minus 32, capped at 1480x960, and the minimum size
    /// follows the same rule at 960x640. Example: a 1366x728 working area gives 1334x696, with a
    /// minimum of 960x640.
    /// </summary>
    void BuildSettingsMenu(
        SettingsDeck deck,
        Panel main,
        Panel cabin,
        Panel ship,
        Panel cassette,
        Panel trap,
        Panel cannibals,
        Control commonControls)
    {
        Size = new Size(Math.Min(1480, Screen.FromControl(this).WorkingArea.Width - 32), Math.Min(960, Screen.FromControl(this).WorkingArea.Height - 32));
        MinimumSize = new Size(Math.Min(960, Screen.FromControl(this).WorkingArea.Width - 32), Math.Min(640, Screen.FromControl(this).WorkingArea.Height - 32));
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.FromArgb(9, 11, 18);
        harvestMenu = new ValviNor.UI.HarvestShell();
        harvestMenu.UpdateOverlayHotkey(OverlayHotkeyText());
        // BeginInvoke defers the capture dialog until the shell's event handler has returned.
        harvestMenu.OverlayHotkeyRequested += () => BeginInvoke(() =>
        {
            HotkeyCapture.Show(this, "Подлёт", (Keys)settings.OverlayHotkeyKey,
                key => key == Keys.Menu || key == Keys.ControlKey || key == Keys.ShiftKey,
                key =>
                {
                    // The hotkey is re-registered only when it has modifiers and is not a numpad
                    // key; otherwise the key is stored without re-registering. 0x4000 is
                    // MOD_NOREPEAT. If registration fails, the overlay is switched off and saved,
                    // and the old key is kept.
                    if (OverlayHotkeyId != 0 && HotkeyModifiers(key) > 0 && (key & Keys.KeyCode) is not (>= Keys.NumPad0 and <= Keys.NumPad9 or Keys.Multiply or Keys.Add or Keys.Separator or Keys.Subtract or Keys.Decimal or Keys.Divide))
                    {
                        Native.UnregisterHotKey(Handle, OverlayHotkeyId);
                        if (!(overlayHotkeyRegistered = Native.RegisterHotKey(Handle, OverlayHotkeyId, HotkeyModifiers(key) | 0x4000, (int)(key & Keys.KeyCode))))
                        {
                            if (overlayMaster is not null) overlayMaster.Checked = settings.OverlayEnabled = false;
                            Save();
                            RequestDirectMapRender(GameFrame.NoFrameId);
                            return;
                        }
                    }
                    (settings.OverlayHotkeyKey, settings.OverlayHotkeyModifiers) = ((int)(key & Keys.KeyCode), HotkeyModifiers(key));
                    harvestMenu?.UpdateOverlayHotkey(OverlayHotkeyText());
                    overlayView?.Invalidate();
                    Save();
                });
        });
        // DownOnly lets the Viewbox shrink the shell on small screens but never enlarge it.
        var viewbox = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Child = harvestMenu };
        var host = new System.Windows.Forms.Integration.ElementHost { Dock = DockStyle.Fill, Child = viewbox };
        Controls.Add(host);
        host.SizeChanged += (_, _) =>
        {
            harvestMenu.ApplyWindowBounds(Width, Height);
        };
        // Divides by the device transform's scale factors, so at a 150% scale (1.5) the host is
        // scaled by about 0.667.
        Shown += (_, _) => host.Scale(new SizeF((float)(1 / Compositor.TransformToDevice.M11), (float)(1 / Compositor.TransformToDevice.M22)));
        harvestMenu.MinimizeRequested += () => WindowState = FormWindowState.Minimized;
        harvestMenu.MaximizeRequested += () => WindowState = WindowState == FormWindowState.Maximized
            ? FormWindowState.Normal : FormWindowState.Maximized;
        harvestMenu.CloseRequested += Close;
        var pages = new[] { main, cabin, ship, cassette, trap, cannibals };
        var controls = Descendants(commonControls).ToArray();
        var toggles = controls.OfType<CheckBox>().ToArray();
        // The first WinForms CheckBox found in the common controls serves as the overlay master
        // switch.
        overlayMaster = toggles.FirstOrDefault();
        Shown += (_, _) => WriteOverlayState();
        FormClosed += (_, _) => overlayWriter?.Dispose();
        controls.OfType<NumericUpDown>().Single();
        var reactionControls = Descendants(trap).ToArray();
        var cachedPages = new Dictionary<int, UIElement[]>();
        _ = Task.Run(() =>
        {
            foreach (var icon in QuestMarkerOptions.ForPage("cannibal").Concat(QuestMarkerOptions.ForPage("cabin"))
                         .Concat(QuestMarkerOptions.ForPage("ship")).Concat(QuestMarkerOptions.ForPage("cassette"))
                         .Select(entry => entry.Icon).Concat(CannibalMarkerIcons.Assets.Values).Concat(
                         ["marker_color_survivor.png", "marker_ghostface_iridescent.png", "marker_color_generator.png",
                          "marker_color_medkit.png", "marker_color_exit_gate.png", "marker_hatch.png"]).Distinct())
                try { using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"ValviNor.assets.{icon}"); if (stream is not null) LoadMarkerPreview(stream, icon); }
                catch (Exception failure) when (failure is ArgumentException or IOException or InvalidOperationException) { }
        });
        // Cached elements are reused only if every one of them is detached after the Clear.
        // Otherwise the page is rebuilt and the cache entry replaced.
        harvestMenu.PageSelected += index =>
        {
            harvestMenu.PageContent.Children.Clear();
            FocusOverlayShortcut();
            if (cachedPages.TryGetValue(index, out var cachedNodes) && cachedNodes.All(node => node is FrameworkElement { Parent: null })) foreach (var node in cachedNodes) harvestMenu.PageContent.Children.Add(node);
            else cachedPages[index] = BuildPage(index);
        };
        // Runs every 600 ms and drives hotkey registration, the distance readout and hotkey
        // polling.
        var sync = new Timer { Interval = 600 };
        sync.Tick += (_, _) =>
        {
            if (demoMode) return;
            // On closing, the timer stops itself, the overlay hotkey is unregistered and the input
            // guard is released.
            if (closing)
            {
                sync.Stop();
                if (OverlayHotkeyId != 0) Native.UnregisterHotKey(Handle, OverlayHotkeyId);
                hotkeysRegistered = false; InputGuard.Guarded = false;
                return;
            }
            // Registration waits for the first tick, when the window handle exists, and happens
            // once.
            if (!hotkeysRegistered && OverlayHotkeyId != 0)
            {
                ConfigureOverlayHotkey(settings.OverlayHotkeyKey, settings.OverlayHotkeyModifiers);
                hotkeysRegistered = true;
            }
            var frame = latestFrame;
            if (frame is not null)
            {
                // Keeps the last positive distance rounded to 0.1 m; a frame with no distance
                // shows "--.- м".
                if (frame.Distance > 0)
                    lastDistanceMeters = Math.Round(frame.Distance, 1);
                distanceValue.Text = frame.Distance > 0 ? $"{lastDistanceMeters:0.0} м" : "--.- м";
                // Overlay state is written only when the gamepad offset has actually changed.
                if (frame.GamepadOffset != fixedGamepadOffset)
                {
                    fixedGamepadOffset = frame.GamepadOffset;
                    WriteOverlayState();
                }
            }
            TickHarvestHotkeys(Environment.TickCount64);
            TickFishingHotkey(Environment.TickCount64);
            // The statistics and goal pages redraw only when their figures changed.
            refreshStatistics?.Invoke(); refreshGoal?.Invoke();
        };
        // In demo mode the timer is never started, and it is still disposed on close.
        if (!demoMode) sync.Start();
        FormClosed += (_, _) => sync.Dispose();
        harvestMenu.SelectFirst();
        if (demoMode) ConfigureDemoShell();
    }

    /// <summary>
    /// Yields controls depth-first, each parent before its children.
    /// </summary>
    static IEnumerable<Control> Descendants(Control control)
    {
        foreach (Control child in control.Controls)
        {
            yield return child;
            foreach (var nested in Descendants(child)) yield return nested;
        }
    }

    static System.Windows.Media.SolidColorBrush Brush(string color) => ValviNor.UI.AppTheme.Brush(color);
    static StackPanel Stack() => new() ;

    /// <summary>
    /// Mirrors a WPF CheckBox in both directions. Setting IsChecked to its current value raises no
    /// Checked or Unchecked event, so the two handlers stop after one round.
    /// </summary>
    UIElement FunctionSwitch(System.Windows.Controls.CheckBox source)
    {
        var toggle = new System.Windows.Controls.Primitives.ToggleButton { IsChecked = source.IsChecked,
            Style = (System.Windows.Style)harvestMenu!.FindResource("FunctionSwitch") };
        toggle.Checked += (_, _) => source.IsChecked = true;
        toggle.Unchecked += (_, _) => source.IsChecked = false;
        source.Checked += (_, _) => toggle.IsChecked = true;
        source.Unchecked += (_, _) => toggle.IsChecked = false;
        return toggle;
    }

    /// <summary>
    /// A WPF CheckBox passed as content becomes a switch in the title row and leaves an empty body.
    /// The title takes the star column and any header control the auto column.
    /// </summary>
    void AddCard(string title, string description, UIElement content, UIElement? headerControl = null)
    {
        if (content is System.Windows.Controls.CheckBox source) { headerControl = FunctionSwitch(source); content = Stack(); }
        var stack = Stack();
        var titleRow = new System.Windows.Controls.Grid();
        titleRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        titleRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        titleRow.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 20, 0) });
        if (headerControl is not null) { System.Windows.Controls.Grid.SetColumn(headerControl, 1); titleRow.Children.Add(headerControl); }
        stack.Children.Add(titleRow);
        stack.Children.Add(new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brush("#9299AD"),
            Margin = new Thickness(0, 7, 0, 12) });
        stack.Children.Add(content);
        var card = new Border { Style = (System.Windows.Style)harvestMenu!.FindResource("Panel"), Child = stack, Margin = new Thickness(0, 0, 0, 18) };
        harvestMenu.PageContent.Children.Add(card);
    }

    /// <summary>
    /// Creates a WPF CheckBox that mirrors a WinForms CheckBox. The unsubscribe action is stored in
    /// menuSubscriptions so the source's handler can be detached later.
    /// </summary>
    System.Windows.Controls.CheckBox Toggle(CheckBox source)
    {
        var toggle = new System.Windows.Controls.CheckBox
        {
            Content = source.Text, IsChecked = source.Checked, FontSize = 12, Margin = new Thickness(0, 0, 0, 4)
        };
        toggle.Checked += (_, _) => source.Checked = true;
        toggle.Unchecked += (_, _) => source.Checked = false;
        EventHandler update = (_, _) => toggle.IsChecked = source.Checked;
        source.CheckedChanged += update;
        menuSubscriptions.Add(() => source.CheckedChanged -= update);
        return toggle;
    }
}
