/*
 * Builds the parts of the settings pages and the handlers that store their edits. Small factories
 * make text, buttons, metric cards, progress rows and the three-way marker mode switch; larger
 * builders assemble the object-marker list and the trap role page through AddCard. DetachedCard
 * reuses AddCard and then takes the card back off harvestMenu's page so another view can place it.
 * Most handlers write to settings and call Save. Streamer options flow one way, from settings to
 * the shared bridge in ApplyStreamerNow. Marker rows wrap the stored rules themselves, so editing
 * a row changes the rule and saves it at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Media;
using ValviNor.UI;
using Zenravia.Support;
using Binding = System.Windows.Data.Binding;
using Button = System.Windows.Controls.Button;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
namespace ValviNor;

public sealed partial class MainWindow : Form
{
    /// <summary>
    /// Relog and auto-spawn points: the key the bridge receives and the name shown. Only the two keys the
    /// code names (the default "last" and "station") are listed; the game's other points are not known here.
    /// </summary>
    static readonly (string Key, string Name)[] RelogPoints = [("last", "Последнее место"), ("station", "Вокзал")];

    /// <summary>
    /// Prefers the presentation source that hosts harvestMenu. If the menu is not in a visual tree
    /// yet, it falls back to the first current source, and First throws if there is none.
    /// </summary>
    CompositionTarget Compositor => (PresentationSource.FromVisual(harvestMenu) ?? PresentationSource.CurrentSources.OfType<PresentationSource>().First()).CompositionTarget;

    /// <summary>
    /// The weight name goes through FontWeightConverter, so it must be a name the converter knows,
    /// such as SemiBold or Normal; any other name throws.
    /// </summary>
    static TextBlock CreateText(string text, double size, string color, string weight) => new()
    {
        Text = text, FontSize = size, Foreground = Brush(color), TextWrapping = TextWrapping.Wrap,
        FontWeight = (FontWeight)new FontWeightConverter().ConvertFromString(weight)!
    };

    static Button CreateButton(string text, Action click, bool primary)
    {
        var button = new Button { Content = text, Padding = new(18, 9, 18, 9), Margin = new(0, 0, 10, 0), Cursor = System.Windows.Input.Cursors.Hand, Tag = "demo-navigation",
            Background = Brush(primary ? "#15964A" : "#B5263E56"), BorderBrush = Brush(primary ? "#15964A" : "#617C9FB8"), Foreground = Brush("#F4F7FC") };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A summary card in column 0–2 of the grid: its value block, the card and its body.</summary>
    static (TextBlock Value, Border Card, StackPanel Body) Metric(Grid summary, int column, string title, string color)
    {
        // SummaryCard returns the value block inside a StackPanel inside a Border, and the two
        // casts climb that nesting, so they throw if that nesting differs.
        var value = new CandyGoalTab { summary = summary }.SummaryCard(column, title, color);
        return (value, (Border)((StackPanel)value.Parent).Parent, (StackPanel)value.Parent);
    }

    /// <summary>One labelled bar: the value and a track filled to the fraction (clamped to 0–1).</summary>
    static void ProgressSegment(string label, string value, string color, double fraction, StackPanel target)
    {
        // Three columns: a 170-pixel label, a 100-pixel right-aligned value, and the bar filling
        // the rest.
        var row = new Grid { Margin = new(0, 0, 0, 6) };
        row.ColumnDefinitions.Add(new() { Width = new(170) });
        row.ColumnDefinitions.Add(new() { Width = new(100) });
        row.ColumnDefinitions.Add(new());
        row.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Brush("#A5AFC5") });
        var text = new TextBlock { Text = value, FontSize = 12, Foreground = Brush(color), TextAlignment = TextAlignment.Right, Margin = new(0, 0, 12, 0) };
        // With Maximum at 1 the fraction maps straight to the fill, so 1.3 shows a full bar and
        // -0.2 an empty one.
        var bar = new System.Windows.Controls.ProgressBar { Maximum = 1, Value = Math.Clamp(fraction, 0, 1), Height = 6, Foreground = Brush(color), Background = Brush("#0D1420"), BorderThickness = new(0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 1);
        Grid.SetColumn(bar, 2);
        row.Children.Add(text);
        row.Children.Add(bar);
        target.Children.Add(row);
    }

    /// <summary>Axis labels: 1500 → "1.5 тыс", 2000000 → "2 млн".</summary>
    static string FormatMetric(double value) => value >= 1_000_000 ? $"{value / 1_000_000:0.#} млн" : value >= 1000 ? $"{value / 1000:0.#} тыс" : $"{value:0}";

    /// <summary>
    /// Adds up RunStatistics.CandyValue over every run; an empty sequence gives 0.
    /// </summary>
    static double CandyValue(IEnumerable<RunStatistics.Run> runs) => runs.Sum(RunStatistics.CandyValue);

    /// <summary>A statistics table cell, drawn by StatisticsCard: the tables end with experience, candy and two time columns.</summary>
    static void Cell(Grid grid, int row, int column, string text, bool header) => new StatisticsCard { grid = grid, rewardColumn = grid.ColumnDefinitions.Count - 4, candyColumn = grid.ColumnDefinitions.Count - 3 }.RunHistory(row, column, text, header);

    /// <summary>
    /// Turns a zero-based day count into a one-based label, so 2 shows as «· день 3».
    /// </summary>
    static string FormatFractionalDays(double days) => $"· день {days + 1:0.#}";

    static string FormatDaysAndHours(IReadOnlyList<HalloweenQuestGoal.QuestDay> days)
    {
        // The time since the event start, in event time, is clamped between zero and the length of
        // the plan in days. Before the start it shows «0 д. 0 ч.», and after the last day it stays
        // at the total.
        var elapsed = CandyDailyPlan.EventTime(DateTimeOffset.Now) - CandyDailyPlan.EventStart;
        elapsed = elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed > TimeSpan.FromDays(days.Count) ? TimeSpan.FromDays(days.Count) : elapsed;
        // Whole days plus the remaining hours, so 2 days, 5 hours and 40 minutes shows «2 д. 5
        // ч.».
        return $"{(int)elapsed.TotalDays} д. {elapsed.Hours} ч.";
    }

    static string FormatPassQuestSummary(HalloweenQuestGoal.QuestProgress build) => $"{build.BlocksCompleted}/{HalloweenQuestGoal.Quests} квестов · {build.Candies:N0} конфет";

    /// <summary>Hide (0), auto (1) and always (2), coloured as in the marker legend.</summary>
    static UIElement MarkerModeSwitch(int stored, Action<int> changed)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var modes = new[] { ("Скрыть", "#F1F3F9", "#161C26"), ("Авто", "#15964A", "#FFFFFF"), ("Всегда", "#B92D3B", "#FFFFFF") };
        // Paint is the only place the selection is drawn. The chosen button gets its mode's fill
        // and text colour and the others a shared dark fill. Paint also sets IsChecked, which
        // overrides the toggle's own flip on click, so clicking the current mode leaves it
        // checked.
        void Paint(int selected) { for (int i = 0; i < modes.Length; i++) { var button = (ToggleButton)panel.Children[i]; button.IsChecked = i == selected; button.Background = Brush(i == selected ? modes[i].Item2 : "#1B2030"); button.Foreground = Brush(i == selected ? modes[i].Item3 : "#9299AD"); } }
        foreach (var mode in modes)
        {
            // The index is captured before the button is added, so each handler reports 0, 1 or 2
            // in the order of modes.
            var value = panel.Children.Count;
            var button = new ToggleButton { Content = mode.Item1, Padding = new(10, 4, 10, 4), FontSize = 11, BorderThickness = new(0) };
            button.Click += (_, _) => { Paint(value); changed(value); };
            panel.Children.Add(button);
        }
        // A stored value outside 0–2 leaves every button unchecked, which is why the trap page
        // clamps the value before calling.
        Paint(stored);
        return panel;
    }

    /// <summary>
    /// Rebuilds the rows from settings.Objects each time, matching the trimmed search text without
    /// case; an empty search matches every rule. The new row objects wrap the same rules, so edits
    /// still reach settings.
    /// </summary>
    void SyncMarkerMenu() => menuGrid.ItemsSource = settings.Objects.Where(rule => rule.Name.Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase)).Select(rule => new MarkerMenuRow(rule, this)).ToList();

    void FillRows() => SyncMarkerMenu();

    /// <summary>The object list: search, visibility, colour (double click) and the configuration import.</summary>
    void BuildMarkerMenu()
    {
        var content = Stack();
        var find = new System.Windows.Controls.TextBox { Width = 280, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 0, 0, 10) };
        var menu = new MarkerMenu { window = this, input = find };
        find.TextChanged += menu.SearchChanged;
        // The grid is a field that keeps its columns, so they are cleared before being added, and
        // a second build does not add them again.
        menuGrid.Columns.Clear();
        menuGrid.Columns.Add(new DataGridTextColumn { Header = "Объект", Binding = new Binding(nameof(MarkerMenuRow.Name)), IsReadOnly = true, Width = new(1, DataGridLengthUnitType.Star) });
        // PropertyChanged pushes a tick to Enabled as soon as it changes, so the rule is saved
        // without leaving the cell.
        menuGrid.Columns.Add(new DataGridCheckBoxColumn { Header = "Показывать", Binding = new Binding(nameof(MarkerMenuRow.Enabled)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
        menuGrid.Columns.Add(new DataGridTextColumn { Header = "Цвет", Binding = new Binding(nameof(MarkerMenuRow.Color)), IsReadOnly = true });
        menuGrid.MouseDoubleClick += menu.GridDoubleClick;
        var import = new Button { Content = "Импорт конфигурации Thelupa", HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 10, 0, 0) };
        import.Click += new MarkerMenuButton { native = new System.Windows.Forms.Button { Tag = (Action)Import }, menu = menu }.Click;
        content.Children.Add(find);
        content.Children.Add(menuGrid);
        content.Children.Add(import);
        // The grid is filled before the card is added to the page.
        SyncMarkerMenu();
        AddCard("Объекты", "Какие объекты отмечать и каким цветом. Двойной щелчок по цвету открывает палитру.", content);
    }

    /// <summary>The trap page: the role switch and the markers each side sees.</summary>
    void BuildTrapRoles()
    {
        var roles = new RoleSwitch { window = this, survivor = Stack(), killer = Stack(), buttons = [] };
        var bar = new WrapPanel { Margin = new(0, 0, 0, 14) };
        // The boolean becomes the RoleChoice role: false for the survivor side and true for the
        // killer side.
        foreach (var (text, killer) in new[] { ("Выживший", false), ("Маньяк", true) })
        {
            var button = new ToggleButton { Content = text, Padding = new(16, 9, 16, 9), Margin = new(0, 0, 8, 0), BorderThickness = new(1) };
            button.Click += new RoleChoice { role = killer, owner = roles }.Click;
            roles.buttons.Add(button);
            bar.Children.Add(button);
        }
        // Some keys, such as generator, appear on both sides; their stored modes stay separate
        // because of the side prefix added below.
        foreach (var (panel, markers) in new[] {
            (roles.survivor, new[] { ("killer", "Маньяк", "marker_ghostface_iridescent.png"), ("generator", "Генераторы", "marker_color_generator.png"), ("medkit", "Аптечки", "marker_color_medkit.png"), ("exit", "Ворота выхода", "marker_color_exit_gate.png"), ("hatch", "Люк", "marker_hatch.png") }),
            (roles.killer, new[] { ("survivor", "Выжившие", "marker_color_survivor.png"), ("generator", "Генераторы", "marker_color_generator.png"), ("exit", "Ворота выхода", "marker_color_exit_gate.png"), ("hatch", "Люк", "marker_hatch.png") }) })
            foreach (var (key, name, icon) in markers)
            {
                // With LastChildFill off, the right-docked switch keeps its own width instead of
                // stretching.
                var row = new DockPanel { Margin = new(0, 4, 0, 4), LastChildFill = false };
                // As in the menu's icon preload, an unreadable or empty picture leaves the row without one.
                try { using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream($"ValviNor.assets.{icon}"); if (stream is not null) row.Children.Add(CreateMarkerPreview(stream, icon)); }
                catch (Exception failure) when (failure is ArgumentException or IOException or InvalidOperationException) { }
                row.Children.Add(new TextBlock { Text = name, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new(12, 0, 12, 0) });
                // Keys take the form trap:killer:generator, so each side's choice is stored
                // separately in QuestMarkerModes.
                var side = (panel == roles.killer ? "trap:killer:" : "trap:survivor:") + key;
                // A missing entry shows Auto (1), and a stored value outside 0–2 is clamped; every
                // click stores the new mode and saves at once.
                var switcher = MarkerModeSwitch(settings.QuestMarkerModes.TryGetValue(side, out var mode) ? Math.Clamp(mode, 0, 2) : 1, value => { settings.QuestMarkerModes[side] = value; Save(); });
                DockPanel.SetDock(switcher, System.Windows.Controls.Dock.Right);
                row.Children.Add(switcher);
                panel.Children.Add(row);
            }
        var content = Stack();
        content.Children.Add(bar);
        content.Children.Add(roles.survivor);
        content.Children.Add(roles.killer);
        roles.Role(trapKillerSettings);
        // The legend goes straight onto the page before AddCard appends the card, so it sits above
        // the card.
        harvestMenu.PageContent.Children.Add(MarkerModeLegend());
        AddCard("Роль в западне", "Маркеры настраиваются для каждой стороны отдельно.", content);
    }

    /// <summary>A card built like AddCard's, returned instead of added to the page.</summary>
    UIElement DetachedCard(string title, string description, UIElement content, UIElement? header = null)
    {
        // AddCard appends to the page, so the new card is the last child. It is removed again
        // because an element can have only one parent, and the caller then places it elsewhere.
        AddCard(title, description, content, header);
        var card = harvestMenu.PageContent.Children[^1];
        harvestMenu.PageContent.Children.Remove(card);
        return card;
    }

    void BuildDemoTariffs(StackPanel page)
    {
        var panel = Stack();
        panel.Children.Add(CreateText("Демонстрационный режим", 15, "#EEF3FB", "SemiBold"));
        var note = CreateText("Модули открываются по лицензии: Хэллоуин, Сессия, Рыбалка, Шахта и Огород. Ключ выдаёт Telegram-бот @valvinor_bot.", 12, "#A9B7C9", "Normal");
        note.Margin = new(0, 6, 0, 0);
        panel.Children.Add(note);
        page.Children.Add(new Border { Background = Brush("#B5263E56"), BorderBrush = Brush("#617C9FB8"), BorderThickness = new(1), CornerRadius = new(13), Padding = new(20), Margin = new(0, 0, 0, 26), Child = panel });
    }

    void ConfigureDemoShell()
    {
        // The window title marks demo mode, and the header's licence line gets false with the demo
        // label.
        Text = "Zenravia · демо";
        harvestMenu.UpdateLicense(false, "Демонстрационный режим");
    }

    /// <summary>Keeps the header's overlay shortcut in step with the setting (the overlay card may have changed it).</summary>
    void FocusOverlayShortcut() => harvestMenu.UpdateOverlayHotkey(OverlayHotkeyText());

    void SaveAdmin(bool enabled)
    {
        settings.AdminEscEnabled = enabled;
        Save();
        // In demo mode the choice is only stored; adminEsc is not ticked.
        if (!demoMode) adminEsc.Tick(enabled);
    }

    void SaveStreamer(bool enabled)
    {
        settings.StreamerMode = enabled;
        // The bridge gets the new state before the settings are written.
        ApplyStreamerNow();
        Save();
    }

    /// <summary>The fake-nickname box: each Checked/Unchecked flips the stored state it was built from.</summary>
    void SaveStreamerState()
    {
        settings.StreamerNicknameEnabled = !settings.StreamerNicknameEnabled;
        ApplyStreamerNow();
        Save();
    }

    /// <summary>
    /// The enable and disable handlers live on StreamerOptionsPage; a new instance is made for each
    /// change and given only the window.
    /// </summary>
    void SaveBackground(bool enabled) { var card = new StreamerOptionsPage { window = this }; if (enabled) card.EnableBackgroundFocus(this, new()); else card.DisableBackgroundFocus(this, new()); }

    void SaveBackgroundAudio(bool enabled) { var card = new StreamerOptionsPage { window = this }; if (enabled) card.EnableBackgroundAudio(this, new()); else card.DisableBackgroundAudio(this, new()); }

    /// <summary>Hands the streamer settings to the bridge; outside demo mode the options file is written at once.</summary>
    void ApplyStreamerNow()
    {
        var bridge = CefBridgeRuntime.Shared;
        bridge.StreamerEnabled = settings.StreamerMode;
        bridge.StreamerNicknameEnabled = settings.StreamerNicknameEnabled;
        bridge.StreamerId = settings.StreamerId;
        bridge.StreamerAdminId = settings.StreamerAdminId;
        bridge.StreamerHideChat = settings.StreamerHideChat;
        bridge.StreamerHideTime = settings.StreamerHideTime;
        bridge.StreamerHideDate = settings.StreamerHideDate;
        bridge.StreamerServerLogo = settings.StreamerServerLogo;
        bridge.StreamerCashInput = settings.StreamerBalanceInput;
        // The HUD balance is derived from the raw input through Settings.HudBalance, and the raw
        // input is also sent as StreamerCashInput.
        bridge.StreamerFakeBalance = Settings.HudBalance(settings.StreamerBalanceInput);
        bridge.StreamerBankBalance = settings.StreamerBankBalance;
        bridge.StreamerPhoneNumber = settings.StreamerPhoneNumber;
        bridge.StreamerPhoneBalance = settings.StreamerPhoneBalance;
        bridge.StreamerMaxSkills = settings.StreamerMaxSkills;
        bridge.StreamerFullProfile = settings.StreamerFullProfile;
        bridge.StreamerHideVehicles = settings.StreamerHideVehicles;
        bridge.StreamerProfile = new(settings.StreamerProfile);
        if (!demoMode) bridge.OptionsChanged();
    }

    /// <summary>One object rule in the object list.</summary>
    sealed class MarkerMenuRow(ObjectRule rule, MainWindow owner)
    {
        public string Name => rule.Name;
        /// <summary>
        /// Each tick in the grid saves the whole settings at once.
        /// </summary>
        public bool Enabled { get => rule.Enabled; set { rule.Enabled = value; owner.Save(); } }
        /// <summary>
        /// Only the low 24 bits are shown, so alpha is dropped and 0xFF3366CC appears as #3366CC.
        /// </summary>
        public string Color => $"#{rule.Argb & 0xFFFFFF:X6}";

        internal void PickColor(MainWindow window)
        {
            // The dialog opens on the current colour with the custom-colour part expanded.
            using var dialog = new ColorDialog { Color = System.Drawing.Color.FromArgb(rule.Argb), FullOpen = true };
            // Cancelling leaves the rule unchanged.
            if (dialog.ShowDialog(window) != DialogResult.OK) return;
            rule.Argb = dialog.Color.ToArgb();
            window.Save();
            // The row raises no change notice, so the rows are rebuilt to show the new colour.
            window.SyncMarkerMenu();
        }
    }
}
