/*
 * Shows and edits the current profile's market functions: auto-open, quantity preparation,
 * priority, batch size, sale pause and two hotkeys. Refresh copies the profile into the controls
 * while the updating flag is set, so the change handlers ignore those writes. Each handler first
 * checks that the profile is still the one the controls were filled from, and reloads instead of
 * writing if it is not. Handlers write into data.Current and save, some through Commit, which also
 * recomputes Enabled. Hotkey capture hooks key and focus events onto the clicked button until a
 * key, Esc or loss of focus ends it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValviNor.HarvestOriginal.Services;

namespace ValviNor.HarvestOriginal.UI;

public partial class FunctionsWorkspace : UserControl
{
    /// <summary>
    /// Starts true so events raised while InitializeComponent builds the controls are ignored until
    /// the first Refresh finishes.
    /// </summary>
    private bool updating = true;
    /// <summary>
    /// Id of the profile the controls were last filled from; handlers compare it with
    /// data.Current.Id before writing.
    /// </summary>
    private string boundScope = "";
    private readonly HarvestData data = HarvestData.Shared;
    /// <summary>Ends the hotkey capture in progress, so a second click does not leave a first one listening.</summary>
    private Action? endCapture;
    public FunctionsWorkspace()
    {
        InitializeComponent();
        Refresh();
    }
    public void Refresh()
    {
        updating = true;
        var p = data.Current;
        boundScope = p.Id;
        // Shows checked only when the profile is Enabled as well, so with Enabled false both boxes
        // read off even if Select or Confirm is set.
        MarketAutoOpen.IsChecked = p.Enabled && p.Select;
        PrepareQuantity.IsChecked = p.Enabled && p.Confirm;
        // Maps "profit" to 1, "price" to 2 and any other value to 0, matching the names array in
        // MarketPriority_Changed.
        MarketPriority.SelectedIndex = p.Priority == "profit" ? 1 : p.Priority == "price" ? 2 : 0;
        BatchMaximum.Value = p.Batch;
        SaleCooldown.Value = p.Cooldown;
        BatchLabel.Text = $"{p.Batch} шт.";
        CooldownLabel.Text = $"{p.Cooldown:N0} мс";
        SelectionHotkeyButton.Content = Caption(p.SelectionHotkey);
        SaleHotkeyButton.Content = Caption(p.SaleHotkey);
        HotkeyStatus.Text = "Клавиши включают и выключают функции в активном окне игры. Данные поступают через CEF-мост.";
        updating = false;
    }
    private void MarketAutoOpen_Changed(object sender, RoutedEventArgs e)
    { if (updating) return; if (boundScope != data.Current.Id) { Refresh(); return; } data.Current.Select = MarketAutoOpen.IsChecked == true; Commit(); }
    private void MarketPriority_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (updating) return; if (boundScope != data.Current.Id) { Refresh(); return; }
        // Math.Max turns a SelectedIndex of -1 into 0, which stores "order"; this saves without
        // Commit, so Enabled is left as it was.
        string[] names = { "order", "profit", "price" }; data.Current.Priority = names[Math.Max(0, MarketPriority.SelectedIndex)]; data.Save();
    }
    private void SaleSettings_Changed(object sender, RoutedEventArgs e)
    {
        if (updating) return; if (boundScope != data.Current.Id) { Refresh(); return; }
        var p = data.Current;
        p.Confirm = PrepareQuantity.IsChecked == true;
        // The cast drops slider fractions, so 12.7 becomes 12.
        p.Batch = (int)BatchMaximum.Value;
        p.Cooldown = (int)SaleCooldown.Value;
        BatchLabel.Text = $"{p.Batch} шт."; CooldownLabel.Text = $"{p.Cooldown:N0} мс";
        Commit();
    }
    private void Commit()
    {
        var p = data.Current;
        // Enabled is true when either function is on, e.g. Select false and Confirm true gives
        // true.
        p.Enabled = p.Select || p.Confirm;
        data.Save();
    }
    private static string Caption(RelogHotkey k)
    {
        // A key of 0 is the unassigned state; Delete during capture stores it.
        if (k.Key == 0) return "Не назначено";
        // Bits are 1 Alt, 2 Ctrl, 4 Shift and 8 Win, the same mask capture builds; Modifiers 6
        // with A gives "Ctrl + Shift + A".
        return ((k.Modifiers & 2) != 0 ? "Ctrl + " : "")
            + ((k.Modifiers & 1) != 0 ? "Alt + " : "")
            + ((k.Modifiers & 4) != 0 ? "Shift + " : "")
            + ((k.Modifiers & 8) != 0 ? "Win + " : "") + KeyInterop.KeyFromVirtualKey(k.Key);
    }
    private void CaptureHotkey_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        // Held from the click so the captured key goes to this profile even if the current one
        // changes meanwhile.
        HarvestData.Profile profile = data.Current;
        bool sale = button == SaleHotkeyButton;
        // Ends any capture still listening on the other button before this one hooks its handlers.
        endCapture?.Invoke();
        button.Content = "Нажмите клавишу · Del убрать · Esc отмена";
        button.Focus();
        KeyEventHandler? capture = null;
        RoutedEventHandler? lost = null;
        void Finish()
        {
            // Cleared so a later click does not call this Finish again; Refresh then restores both
            // captions.
            endCapture = null;
            button.PreviewKeyDown -= capture;
            button.LostFocus -= lost;
            Refresh();
        }
        capture = (_, keyEvent) =>
        {
            // While Alt is held WPF reports Key.System and puts the pressed key in SystemKey.
            Key key = keyEvent.Key == Key.System ? keyEvent.SystemKey : keyEvent.Key;
            keyEvent.Handled = true;
            // A modifier alone keeps capture waiting for a non-modifier key pressed with it.
            if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
            if (key is Key.Escape) { Finish(); return; }
            int vk = key == Key.Delete ? 0 : KeyInterop.VirtualKeyFromKey(key);
            ModifierKeys modifiers = Keyboard.Modifiers;
            int mask = (modifiers.HasFlag(ModifierKeys.Alt) ? 1 : 0)
                | (modifiers.HasFlag(ModifierKeys.Control) ? 2 : 0)
                | (modifiers.HasFlag(ModifierKeys.Shift) ? 4 : 0)
                | (modifiers.HasFlag(ModifierKeys.Windows) ? 8 : 0);
            RelogHotkey other = sale ? profile.SelectionHotkey : profile.SaleHotkey;
            // Rejects a combination already used by the other function and keeps listening; key 0
            // never conflicts.
            if (vk > 0 && other.Key == vk && other.Modifiers == mask) { button.Content = "Уже назначена второй функции"; return; }
            if (sale) profile.SaleHotkey = new RelogHotkey { Key = vk, Modifiers = mask }; else profile.SelectionHotkey = new RelogHotkey { Key = vk, Modifiers = mask };
            data.Save(); Finish();
        };
        // Losing focus cancels without saving.
        lost = (_, _) => Finish();
        button.PreviewKeyDown += capture; button.LostFocus += lost; endCapture = Finish;
    }
}
