/*
 * Builds the session cards, the fishing page and the poll behind the fishing finish hotkey. Each
 * card writes its edits to settings, calls Save, and is returned through DetachedCard for the
 * caller to place. Status lines copy text from the shared bridge once a second, using timers that
 * run only between Loaded and Unloaded. TickFishingHotkey is called repeatedly with the current
 * time; it keeps fishingKeyDown between calls, turns one key press into one bridge command, and
 * reports the outcome through fishingCommandStatus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using ValviNor.UI;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using TextBox = System.Windows.Controls.TextBox;
namespace ValviNor;

// The session cards the launcher's session view shows, and the fishing functions.
public sealed partial class MainWindow : Form
{
    /// <summary>
    /// Whether the finish key was down on the previous tick. A press counts only on the change from
    /// up to down, so holding the key sends one command.
    /// </summary>
    bool fishingKeyDown;

    internal UIElement CreateAutoSpawnSettings()
    {
        // AutoSpawnControls holds every control its handlers touch. The card starts with the
        // stored delay to one decimal and the bridge's current automation status.
        var controls = new AutoSpawnControls { panel = Stack(), window = this, value = new TextBlock { Text = $"{settings.AutoSpawnDelay:0.0} с" },
            status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 14, 0, 0), Text = CefBridgeRuntime.Shared.SessionAutomationStatus },
            refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) } };
        var enabled = new CheckBox { IsChecked = settings.AutoSpawnEnabled };
        enabled.Checked += controls.Enable;
        enabled.Unchecked += controls.Disable;
        controls.Section("Задержка перед выбором точки");
        // The slider snaps to tenths between 0 and 10 seconds, and a stored delay outside that
        // range is placed at the nearest end, so 12.5 sits at 10.
        controls.delay = new Slider { Minimum = 0, Maximum = 10, TickFrequency = 0.1, IsSnapToTickEnabled = true, Value = Math.Clamp(settings.AutoSpawnDelay, 0, 10) };
        controls.delay.ValueChanged += controls.DelayChanged;
        controls.panel.Children.Add(controls.value);
        controls.panel.Children.Add(controls.delay);
        controls.Section("Точка появления");
        controls.point = new ComboBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var (key, name) in RelogPoints)
        {
            var option = new ComboBoxItem { Content = name, Tag = key };
            controls.point.Items.Add(option);
            // IsCurrent decides which option matches the stored point; if none does, nothing is
            // selected.
            if (controls.IsCurrent(option)) controls.point.SelectedItem = option;
        }
        // The handler is attached only after the stored point is selected, so building the list
        // does not fire a change that would be saved back.
        controls.point.SelectionChanged += controls.PointChanged;
        controls.panel.Children.Add(controls.point);
        controls.panel.Children.Add(controls.status);
        controls.refresh.Tick += controls.Tick;
        controls.status.Loaded += controls.Loaded;
        controls.status.Unloaded += controls.Unloaded;
        return DetachedCard("Автоспавн", "После смерти или входа выбирает точку появления с заданной задержкой.", controls.panel, FunctionSwitch(enabled));
    }

    internal UIElement CreateAutoPasswordSettings()
    {
        // The PasswordBox and a collapsed plain TextBox share one grid cell. The reveal box's
        // Checked and Unchecked handlers, wired below, switch between them.
        var field = new AutoPasswordControls { window = this, password = new PasswordBox { Password = settings.AutoPasswordSecret, BorderThickness = new(0), Padding = new(10, 8, 10, 8) },
            plain = new TextBox { Visibility = Visibility.Collapsed, BorderThickness = new(0), Padding = new(10, 8, 10, 8) },
            reveal = new CheckBox { Content = "Показать пароль", Margin = new(0, 10, 0, 0) }, state = new TextBlock { Margin = new(0, 10, 0, 0), Foreground = Brush("#9299AD") } };
        var fields = new Grid();
        fields.Children.Add(field.password);
        fields.Children.Add(field.plain);
        field.border = new Border { Child = fields, BorderThickness = new(1), CornerRadius = new(8), BorderBrush = AppTheme.Token("Line"), Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
        // IsKeyboardFocusWithin covers both editors, so the border reacts whichever one has focus.
        field.border.IsKeyboardFocusWithinChanged += field.FocusChanged;
        field.plain.TextChanged += field.PlainChanged;
        field.password.PasswordChanged += field.PasswordChanged;
        field.reveal.Checked += field.Reveal;
        field.reveal.Unchecked += field.Conceal;
        var save = new Button { Content = "Сохранить пароль", Margin = new(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        save.Click += (_, _) =>
        {
            // Saving always reads the PasswordBox, not the plain box; if it is empty, the stored
            // password is cleared and the state says «Пароль удалён».
            settings.AutoPasswordSecret = field.password.Password;
            field.Save();
            field.state.Text = settings.AutoPasswordSecret.Length == 0 ? "Пароль удалён." : "Пароль сохранён.";
        };
        var enabled = new CheckBox { IsChecked = settings.AutoPasswordEnabled };
        enabled.Checked += (_, _) => { settings.AutoPasswordEnabled = true; field.Save(); };
        enabled.Unchecked += (_, _) => { settings.AutoPasswordEnabled = false; field.Save(); };
        var content = Stack();
        foreach (var element in new UIElement[] { field.border, field.reveal, save, field.state }) content.Children.Add(element);
        return DetachedCard("Автоввод пароля", "Вводит сохранённый игровой пароль при входе и для релога. Пароль хранится в настройках на этом компьютере.", content, FunctionSwitch(enabled));
    }

    internal UIElement CreateAutoReconnectSettings()
    {
        // The holder here is given only the window and is used only for its Save.
        var field = new AutoPasswordControls { window = this };
        var enabled = new CheckBox { IsChecked = settings.AutoReconnectEnabled };
        enabled.Checked += (_, _) => { settings.AutoReconnectEnabled = true; field.Save(); };
        enabled.Unchecked += (_, _) => { settings.AutoReconnectEnabled = false; field.Save(); };
        // The card has an empty body; the switch in its header is its only control.
        return DetachedCard("Автопереподключение", "Подключается к серверу снова после разрыва соединения.", Stack(), FunctionSwitch(enabled));
    }

    /// <summary>A hotkey per relog point; a key already taken by another binding is refused, a bare Delete clears.</summary>
    internal UIElement CreateRelogSettings()
    {
        var content = Stack();
        var status = new TextBlock { Text = CefBridgeRuntime.Shared.RelogStatus, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#9299AD"), Margin = new(0, 0, 0, 12) };
        var refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        refresh.Tick += (_, _) => status.Text = CefBridgeRuntime.Shared.RelogStatus;
        // The status is polled only while the card is loaded, and the timer stops when the card
        // leaves the tree.
        status.Loaded += (_, _) => refresh.Start();
        status.Unloaded += (_, _) => refresh.Stop();
        content.Children.Add(status);
        foreach (var point in RelogPoints)
        {
            var row = new DockPanel { Margin = new(0, 4, 0, 4) };
            // A point without a stored hotkey gets the default value, and RelogKeyText turns that
            // into the button text.
            var button = new Button { Content = RelogKeyText(settings.RelogHotkeys.GetValueOrDefault(point.Key)), MinWidth = 180 };
            // relogAssigning is one flag shared by every row. Losing focus or finishing an
            // assignment clears it and puts the stored key text back.
            void Reset() { relogAssigning = false; button.Content = RelogKeyText(settings.RelogHotkeys.GetValueOrDefault(point.Key)); }
            // Taking focus makes the next key press arrive at this button's PreviewKeyDown.
            button.Click += (_, _) => { relogAssigning = true; button.Content = "Нажмите клавишу…"; button.Focus(); };
            button.LostKeyboardFocus += (_, _) => Reset();
            button.PreviewKeyDown += (_, e) =>
            {
                if (!relogAssigning) return;
                // While a key is being assigned, every key is swallowed, so Space or Enter cannot
                // also click the button.
                e.Handled = true;
                // Alt combinations arrive as Key.System, with the real key in SystemKey.
                var key = e.Key == Key.System ? e.SystemKey : e.Key;
                // Pressing only a modifier or a Windows key keeps waiting for the main key.
                if (key is Key.LWin or Key.RWin or (>= Key.LeftShift and <= Key.RightAlt)) return;
                if (key == Key.Escape) { Reset(); return; }
                var held = Keyboard.Modifiers;
                // Modifier bits are Alt 1, Control 2, Shift 4 and Windows 8, so Ctrl+Shift+F5
                // stores 6 with the F5 key code.
                int modifiers = (held.HasFlag(System.Windows.Input.ModifierKeys.Alt) ? 1 : 0) | (held.HasFlag(System.Windows.Input.ModifierKeys.Control) ? 2 : 0) | (held.HasFlag(System.Windows.Input.ModifierKeys.Shift) ? 4 : 0) | (held.HasFlag(System.Windows.Input.ModifierKeys.Windows) ? 8 : 0);
                // Delete with no modifiers means clear and maps to 0; Ctrl+Delete is an ordinary
                // binding.
                int code = key == Key.Delete && modifiers == 0 ? 0 : KeyInterop.VirtualKeyFromKey(key);
                // A key with the same modifiers is refused if another relog point, the overlay
                // hotkey or the fishing finish key already uses it. A point may take its own
                // current key again.
                if (code != 0 && (settings.RelogHotkeys.Any(x => x.Key != point.Key && x.Value.Key == code && x.Value.Modifiers == modifiers)
                    || settings.OverlayHotkeyKey == code && settings.OverlayHotkeyModifiers == modifiers || settings.FishingFinishHotkey.Key == code && settings.FishingFinishHotkey.Modifiers == modifiers)) { button.Content = "Клавиша уже назначена"; return; }
                // Code 0 removes the entry, so a cleared point shows the default text again.
                if (code == 0) settings.RelogHotkeys.Remove(point.Key);
                else settings.RelogHotkeys[point.Key] = new RelogHotkey { Key = code, Modifiers = modifiers };
                Save();
                // Reset also ends assignment mode and shows the newly stored key.
                Reset();
            };
            DockPanel.SetDock(button, System.Windows.Controls.Dock.Right);
            row.Children.Add(button);
            row.Children.Add(new TextBlock { Text = point.Name, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
            content.Children.Add(row);
        }
        return DetachedCard("Релог", "Клавиша перезаходит на сервер и выбирает точку. Работает, когда игра на переднем плане и пароль сохранён.", content);
    }

    /// <summary>The fishing page; its functions (finish hotkey, shore or boat) need the fishing licence.</summary>
    internal UIElement CreateFishingSettings() => new FishingModuleView(demoMode || displayedLicense?.HasFishingAccess == true, panel =>
    {
        // The page's controls are usable in demo mode or with a licence whose HasFishingAccess is
        // true; having no licence counts as no access. FishingHotkey holds the button, the status
        // line and the timer for its handlers.
        var hotkey = new FishingHotkey { window = this, button = new Button { Content = RelogKeyText(settings.FishingFinishHotkey), MinWidth = 180, HorizontalAlignment = HorizontalAlignment.Left },
            status = new TextBlock { Text = fishingCommandStatus, TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) }, timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) } };
        hotkey.button.Click += hotkey.Assign;
        hotkey.button.PreviewKeyDown += hotkey.KeyDown;
        hotkey.button.LostKeyboardFocus += hotkey.LostFocus;
        hotkey.timer.Tick += hotkey.Tick;
        hotkey.status.Loaded += hotkey.Loaded;
        hotkey.status.Unloaded += hotkey.Unloaded;
        var keyPanel = Stack();
        keyPanel.Children.Add(hotkey.button);
        keyPanel.Children.Add(hotkey.status);
        // Cards are detached from the main page and added to the fishing page's own panel.
        panel.Children.Add(DetachedCard("Завершение рыбалки", "Горячая клавиша завершает открытую мини-игру рыбалки.", keyPanel));
        var mode = new FishingMode { window = this, shore = new Button { Content = "С берега", Padding = new(16, 8, 16, 8), Margin = new(0, 0, 8, 0) },
            boat = new Button { Content = "С лодки", Padding = new(16, 8, 16, 8) }, cargo = Stack() };
        mode.cargo.Children.Add(new TextBlock { Text = "Улов с лодки учитывается в статистике отдельно.", Foreground = Brush("#9299AD"), Margin = new(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap });
        mode.shore.Click += mode.Shore;
        mode.boat.Click += mode.Boat;
        // The buttons show the stored mode before any click.
        mode.SetMode(settings.FishingBoatMode);
        var modes = new WrapPanel();
        modes.Children.Add(mode.shore);
        modes.Children.Add(mode.boat);
        var modePanel = Stack();
        modePanel.Children.Add(modes);
        modePanel.Children.Add(mode.cargo);
        panel.Children.Add(DetachedCard("Режим рыбалки", "С берега или с лодки: от этого зависят подсказки и статистика.", modePanel));
    });

    /// <summary>
    /// The fishing finish hotkey fires once per press, with the exact modifiers, while the game is in front,
    /// not minimized and its last frame is under 1000 ms old, with the fishing licence.
    /// </summary>
    void TickFishingHotkey(long now)
    {
        // The binding is read on every tick, so a newly assigned key works from the next poll.
        var binding = settings.FishingFinishHotkey;
        // The high bit 0x8000 of GetAsyncKeyState means a key is down now. The codes are the
        // Windows virtual keys for Alt, Control, Shift and the two Windows keys, packed into the
        // same bits that relog hotkeys store.
        var modifiers = ((Native.GetAsyncKeyState(0x12) & 0x8000) != 0 ? 1 : 0) | ((Native.GetAsyncKeyState(0x11) & 0x8000) != 0 ? 2 : 0) | ((Native.GetAsyncKeyState(0x10) & 0x8000) != 0 ? 4 : 0) | (((Native.GetAsyncKeyState(0x5B) | Native.GetAsyncKeyState(0x5C)) & 0x8000) != 0 ? 8 : 0);
        // Keys outside 1–254 never fire, so an unset binding of 0 does nothing. The modifiers must
        // match exactly, so Ctrl+F5 does not fire an F5 binding.
        var down = binding.Key is > 0 and < 255 && (Native.GetAsyncKeyState(binding.Key) & 0x8000) != 0 && binding.Modifiers == modifiers;
        var pressed = down && !fishingKeyDown;
        // The state is stored before the checks below, so a press ignored while the game was in
        // the background does not fire later when the game comes forward with the key still held.
        fishingKeyDown = down;
        // latestFrame must carry a non-zero window handle, and that handle is then compared with
        // the foreground window; now and frameTimestamp must come from the same millisecond clock.
        if (!pressed || closing || fishingAssigning || displayedLicense?.HasFishingAccess != true || latestFrame is not { Window: not 0 } game || now - frameTimestamp >= 1000
            || Native.GetForegroundWindow() != game.Window || Native.IsIconic(game.Window)) return;
        // The status changes at once, and the continuation replaces it when the bridge answers.
        // The continuation runs on the thread pool, so it only writes the string and touches no
        // control.
        fishingCommandStatus = "Команда завершения отправлена…";
        // A faulted or cancelled send and a false result both report that the game did not accept
        // the command.
        _ = CefBridgeRuntime.Shared.SendFishingFinish().ContinueWith(sent => fishingCommandStatus = sent.IsCompletedSuccessfully && sent.Result ? "Рыбалка завершена." : "Игра не приняла команду.", TaskScheduler.Default);
    }
}
