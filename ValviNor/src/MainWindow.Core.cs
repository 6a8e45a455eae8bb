using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValviNor.UI;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using DataGrid = System.Windows.Controls.DataGrid;
using Panel = System.Windows.Forms.Panel;
using Timer = System.Windows.Forms.Timer;
namespace ValviNor;

// The settings deck: the WinForms panel that holds the per-page settings controls behind the shell.
sealed class SettingsDeck : Panel { }

public sealed partial class MainWindow : Form
{
    internal static readonly string[] StatisticGames = ["Хижина в лесу", "Корабль-призрак", "Потерянная кассета", "Хэллоуинская западня", "Людоеды"];
    internal static readonly string[] StatisticColors = ["#65D6A6", "#7DB9ED", "#BF9BEC", "#F0B978", "#EE929D"];
    const int OverlayHotkeyId = 0x5A01;
    static readonly Dictionary<string, Brush> StatisticBackgroundCache = [];
    static readonly ConcurrentDictionary<string, BitmapSource> previewCache = new();

    readonly Settings settings;
    /// <summary>Set by demo and preview windows (the third constructor argument): no licence, audio, bridge or settings writes.</summary>
    readonly bool demoMode;
    readonly Stopwatch startupClock = Stopwatch.StartNew();
    internal readonly List<(string, double)> StartupTimings = [];
    HarvestShell harvestMenu = null!;
    bool closing, embeddedInLauncher, overlayHotkeyRegistered, hotkeysRegistered, relogAssigning, fishingAssigning, gameVolumeControlled, recoveringAudio, trapKillerSettings, shipSettingsTab;
    string overlayHotkeyError = "", fishingCommandStatus = "";
    // Set by the frame loop: the last frame and its Environment.TickCount64 time.
    GameFrame? latestFrame;
    long frameTimestamp, relogKeyAt;
    readonly Timer overlayScaleSaveTimer = new() { Interval = 700 }, gameVolumeTimer = new() { Interval = 1000 }, carriedSpaceTimer = new() { Interval = 1000 };
    Timer? backgroundMuteTimer;
    /// <summary>Audio session id → mute state before this window muted it (also kept in the recovery file).</summary>
    readonly Dictionary<string, bool> audioMuteOriginal = [];
    readonly bool[] harvestKeysDown = new bool[2];
    readonly HashSet<string> relogDown = [];
    TextBlock gameFolderText = new();
    LicenseClient? displayedLicense;
    StatisticsSync? statisticsSync;
    PhoneBookSync? phoneBookSync;
    PortalTransition? pendingPortalTransition;
    /// <summary>The game overlay; shown and fed by the frame loop outside demo mode.</summary>
    readonly OverlayWindow overlay = new();
    // The overlay's view and state writer, set up with the frame loop.
    System.Windows.Forms.Control? overlayView;
    IDisposable? overlayWriter;
    readonly TextBlock distanceValue = new();
    double lastDistanceMeters;
    int fixedGamepadOffset;
    readonly AdminEsc adminEsc = new();
    readonly QueueAntiAfk backgroundQueueAfk = new();
    readonly PinSoundCounter pinSounds = new();
    IReadOnlyList<RunStatistics.Run>? statisticsPreview;
    readonly List<Action> menuSubscriptions = [];
    System.Windows.Forms.CheckBox? overlayMaster;
    Action? refreshStatistics, refreshGoal;
    readonly System.Windows.Forms.TextBox search = new(), shipCode = new();
    readonly DataGrid menuGrid = new() { AutoGenerateColumns = false, CanUserAddRows = false, MaxHeight = 420, HeadersVisibility = DataGridHeadersVisibility.Column };

    [DllImport("user32.dll")] static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(nint window, int id);

    internal MainWindow(Settings settings, bool announceUpdates, bool startInBackground)
    {
        this.settings = settings;
        demoMode = startInBackground;
        StartupStep("settings");
        Text = "Zenravia";
        StartPosition = FormStartPosition.CenterScreen;
        // The WinForms side of the menu: the overlay switch and its scale field live in the common
        // controls; the shell reads them from there.
        var deck = new SettingsDeck();
        Panel main = new(), cabin = new(), ship = new(), cassette = new(), trap = new(), cannibals = new(), common = new();
        var overlaySwitch = new System.Windows.Forms.CheckBox { Text = "Игровой оверлей", Checked = settings.OverlayEnabled };
        // The switch, the setting and the overlay's own display flag follow each other.
        overlay.DisplayEnabled = settings.OverlayEnabled;
        overlay.DisplayChanged += shown => overlaySwitch.Checked = shown;
        overlaySwitch.CheckedChanged += (_, _) => { settings.OverlayEnabled = overlay.DisplayEnabled = overlaySwitch.Checked; Save(); };
        common.Controls.AddRange([overlaySwitch, new NumericUpDown { Maximum = 500, Value = Math.Clamp(settings.OverlayScalePercent, 0, 500) }]);
        deck.Controls.AddRange([main, cabin, ship, cassette, trap, cannibals, common]);
        BuildSettingsMenu(deck, main, cabin, ship, cassette, trap, cannibals, common);
        StartupStep("menu");
        InitializeHudScale();
        InitializeGameVolume();
        StartupStep("audio");
        FormClosing += (_, _) => closing = true;
        FormClosed += (_, _) => { foreach (var unsubscribe in menuSubscriptions) unsubscribe(); adminEsc.Dispose(); backgroundQueueAfk.Dispose(); overlay.Dispose(); };
        // The frame loop and the overlay (GameReader, bridge sync, trackers) start only in a real run.
        if (!demoMode) StartFrameLoop();
        StartupStep("ready");
    }

    /// <summary>Hook for the frame loop and overlay: implemented with the game loop, called only outside demo mode.</summary>
    partial void StartFrameLoop();

    void Save() { if (!demoMode) settings.Save(); }

    /// <summary>The session module (relog, auto spawn, password, reconnect, background mute) needs its licence.</summary>
    bool SessionAllowed => displayedLicense?.HasSessionAccess == true;

    /// <summary>Ends the session before the launcher closes: pending relogs drop, muted game audio comes back and the bridge stops.</summary>
    internal void StopSession()
    {
        closing = true;
        StopBackgroundAudio();
        if (!demoMode) CefBridgeRuntime.Shared.Shutdown();
    }

    /// <summary>Alt=1, Ctrl=2, Shift=4 — the RegisterHotKey modifier bits.</summary>
    static int HotkeyModifiers(Keys key) => ((key & Keys.Alt) != 0 ? 1 : 0) | ((key & Keys.Control) != 0 ? 2 : 0) | ((key & Keys.Shift) != 0 ? 4 : 0);

    protected override void WndProc(ref Message m)
    {
        // WM_HOTKEY: the overlay hotkey flips the overlay switch.
        if (m.Msg == 0x312 && (int)m.WParam == OverlayHotkeyId) { if (overlayMaster is not null) overlayMaster.Checked = !overlayMaster.Checked; return; }
        base.WndProc(ref m);
        // WM_GETMINMAXINFO: the borderless window maximizes to the working area, not over the taskbar.
        if (m.Msg != 0x24) return;
        var info = Marshal.PtrToStructure<MenuMinMaxInfo>(m.LParam);
        var screen = Screen.FromHandle(Handle);
        info.MaxPosition = new(screen.WorkingArea.X - screen.Bounds.X, screen.WorkingArea.Y - screen.Bounds.Y);
        info.MaxSize = new(screen.WorkingArea.Width, screen.WorkingArea.Height);
        Marshal.StructureToPtr(info, m.LParam, false);
    }

    /// <summary>Builds a page's cards into the shell's page content and returns them for the page cache.</summary>
    UIElement[] BuildPage(int index)
    {
        var page = harvestMenu.PageContent;
        switch (index)
        {
            case 0: BuildHomePage(); break;
            case 1:
                if (overlayMaster is not null) BuildOverlayControl(overlayMaster);
                page.Children.Add(CreateGlobalHudScaleSettings());
                page.Children.Add(CreateGameFolderSettings());
                BuildMarkerMenu();
                break;
            case 2 or 3 or 4 or 6:
                shipSettingsTab = index == 3;
                page.Children.Add(MarkerModeLegend(true));
                BuildQuestMarkerModes(index - 1);
                break;
            case 5: BuildTrapRoles(); break;
            case 7: BuildStatisticsPage(); break;
            case 8: BuildCandyGoalPage(); break;
            case 9: page.Children.Add(MarkerModeLegend()); break;
            case 10: BuildBasicMinimumPage(); break;
        }
        return [.. page.Children.Cast<UIElement>()];
    }

    // The statistics closure shared by the per-day chart and the detail table.
    private sealed class StatisticsContext
    {
        public MainWindow window = null!;
        internal double Candy(IEnumerable<RunStatistics.Run> runs) => CandyValue(runs);
    }

    partial class StatisticsCard
    {
        public GameScope gameScope = null!;
        public int candyColumn, rewardColumn;
        public Grid grid = null!;
        public StackPanel details = null!;
        public Button more = null!;
        public bool general;
        public RunStatistics.Run[] runs = [];
    }

    partial class StreamerOptionsPage
    {
        public MainWindow window = null!;
        public System.Windows.Controls.TextBox balance = null!;
        public TextBlock error = null!, afkState = null!;
        public EventHandler afkRefresh = null!;
    }

    partial class CandyGoalTab
    {
        public Grid schedule = null!;
        public string[] titles = [], fields = [];
        void ScheduleRow(int row, Dictionary<string, object?>? data) => new ScheduleRows { tab = this }.AddRow(row, data!);
        void RenderAnimations() => DrawTrack();
    }

    partial class ScheduleRows
    {
        public CandyGoalTab tab = null!;
        Grid schedule => tab.schedule;
        string[] titles => tab.titles;
        string[] fields => tab.fields;
    }

    sealed class PinSoundCounter { internal long Errors, Successes; }
}
