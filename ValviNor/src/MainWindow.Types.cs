using System.Windows.Forms;
using Key = System.Windows.Input.Key;
using ModifierKeys = System.Windows.Input.ModifierKeys;
namespace ValviNor;

/// <summary>
/// The markers a quest page lists. A mode is stored under "page:key" (0 hide, 1 auto, 2 always); a binary
/// entry is only on or off. The cannibal entries are the models with a cannibal icon; OverlayMarks reads
/// every page's modes in its zone. The cabin, ship and cassette entries are placeholders taken from the pages'
/// own descriptions; an entry without a model (OverlayMarks.EntryKey) or art the code loads has neither.
/// </summary>
static class QuestMarkerOptions
{
    internal sealed record Entry(string Key, string Name, string Icon, bool Binary = false);

    static readonly Dictionary<string, Entry[]> Pages = new()
    {
        ["cabin"] = [new("digits", "Цифры кода", "", true), new("code_lock", "Кодовый замок", "marker_code_lock.png"), new("cenobite", "Сенобит", "")],
        ["ship"] = [new("portals", "Порталы", "marker_portal.png", true), new("boards", "Доски", "marker_planks_resource.png"), new("enemies", "Противники", "icon_monsters.png")],
        ["cassette"] = [new("tv", "Телевизор", "marker_tv.png", true), new("cassette", "Кассета", ""), new("onryo", "Онрё", "")],
        ["cannibal"] = [.. new[] { (13158, "Кодовый замок"), (11667, "Аптечка"), (12296, "Тотем"), (12373, "Канистра"), (11746, "Ключ"), (12776, "Бронежилет"),
            (1500, "Двери"), (11661, "Генератор"), (5054, "Тела с добычей"), (12331, "Ящики") }.Select(item => new Entry(item.Item1.ToString(), item.Item2, CannibalMarkerIcons.Assets[item.Item1], item.Item1 == 1500))],
    };

    internal static IEnumerable<Entry> ForPage(string page) => Pages.TryGetValue(page, out var entries) ? entries : [];

    internal static bool Binary(string page, string key) => ForPage(page).Any(entry => entry.Key == key && entry.Binary);
}

/// <summary>The admin ESC menu runs in the game's browser UI through the bridge; this switches it and reports its state.</summary>
sealed class AdminEsc : IDisposable
{
    internal string Status { get; private set; } = "Выключено";
    internal event EventHandler? Changed;

    internal void Tick(bool enabled)
    {
        var bridge = CefBridgeRuntime.Shared;
        if (bridge.AdminEscEnabled != enabled) { bridge.AdminEscEnabled = enabled; bridge.OptionsChanged(); }
        var status = enabled ? bridge.AdminEscStatus : "Выключено";
        if (status == Status) return;
        Status = status;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => Tick(false);
}

/// <summary>
/// The anti-AFK of the background card. Faking the game's active window is the game host's side, which
/// this program does not reach; it reports that it waits for the game and releases the input guard.
/// </summary>
sealed class QueueAntiAfk : IDisposable
{
    internal string Status { get; private set; } = "Ожидание игры";
    internal event EventHandler? Changed;

    public void Dispose()
    {
        InputGuard.Guarded = false;
        if (Status == "Выключено") return;
        Status = "Выключено";
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Set while background keyboard and mouse input to the game is blocked.</summary>
static class InputGuard
{
    internal static bool Guarded;
}

static class GameMacros
{
    /// <summary>The bridge autopass macro: letters, digits, numpad and F1–F12, with any modifiers.</summary>
    internal static class Saunos
    {
        internal static string? Shortcut(ModifierKeys modifiers, Key key) =>
            key is >= Key.A and <= Key.Z or >= Key.D0 and <= Key.D9 or >= Key.NumPad0 and <= Key.NumPad9 or >= Key.F1 and <= Key.F12
                ? (modifiers == ModifierKeys.None ? "" : modifiers.ToString().Replace(", ", "+") + "+") + key : null;
    }
}

/// <summary>A small dialog that waits for one key combination; Esc cancels.</summary>
static class HotkeyCapture
{
    internal static void Show(IWin32Window owner, string title, Keys current, Func<Keys, bool> ignore, Action<Keys> chosen)
    {
        using var form = new Form { Text = "Горячая клавиша · " + title, ClientSize = new(380, 110), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            ShowInTaskbar = false, KeyPreview = true, StartPosition = FormStartPosition.CenterParent };
        form.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Text = $"Сейчас: {(current == Keys.None ? "не назначено" : current)}\nНажмите сочетание клавиш (Esc — отмена)" });
        form.KeyDown += (_, e) =>
        {
            e.Handled = e.SuppressKeyPress = true;
            if (ignore(e.KeyCode)) return;
            if (e.KeyCode != Keys.Escape) chosen(e.KeyData);
            form.Close();
        };
        form.ShowDialog(owner);
    }
}

partial class StreamerAccessories
{
    internal static class Gui
    {
        /// <summary>The accessory catalog line of the streamer card.</summary>
        internal static class AccessoryPage
        {
            internal static string CatalogStatus => $"Каталог аксессуаров игры: {AccessoryCatalog.Models().Length} моделей. Действует на видимых персонажей.";
            internal static event EventHandler? Changed;
        }
    }
}
