using System.Globalization;
using System.Text.Json;

namespace ValviNor;

/// <summary>
/// The client's own settings, kept as settings.json in <see cref="Folder"/>. Every window change
/// is written at once through <see cref="Save"/>.
/// </summary>
public sealed class Settings
{
    /// <summary>
    /// Per-user data root (%LOCALAPPDATA%\Zenravia), shared by developer and normal builds. Tests
    /// point it at a temporary folder.
    /// </summary>
    internal static string SharedFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenravia");
    /// <summary>The client's own files. Reading the path creates the folder, so a first write on a fresh machine succeeds.</summary>
    internal static string Folder { get { var folder = Path.Combine(SharedFolder, "Next"); Directory.CreateDirectory(folder); return folder; } }
    /// <summary>Per-account data: phone book, game history, harvest, fishing and skills.</summary>
    internal static string PhoneBookFolder => Path.Combine(Folder, "phone-book");
    internal static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static string FilePath => Path.Combine(Folder, "settings.json");

    public List<ObjectRule> Objects { get; set; } = [];
    public bool OverlayEnabled { get; set; } = true;
    /// <summary>Virtual-key code 1–254, 0 when unassigned; modifiers Alt=1, Ctrl=2, Shift=4, Win=8.</summary>
    public int OverlayHotkeyKey { get; set; }
    public int OverlayHotkeyModifiers { get; set; }
    public int OverlayScalePercent { get; set; } = 100;
    public bool ShowWuhanPortals { get; set; } = true;
    public bool ShowPumpkinAnomalies { get; set; } = true;
    /// <summary>"page:entryKey" → 0 hide, 1 auto, 2 always; a missing key means auto.</summary>
    public Dictionary<string, int> QuestMarkerModes { get; set; } = [];
    /// <summary>Placeholder default inside the card's 50–300 m range.</summary>
    public int CannibalCrateDistance { get; set; } = 150;
    public bool CannibalShowMarkers { get; set; } = true;
    public int StickCount { get; set; }
    public int InitialStickCount { get; set; }
    public string GameDirectoryOverride { get; set; } = "";
    public int GameVolumePercent { get; set; } = 100;
    public bool BackgroundFocusEnabled { get; set; }
    public bool BackgroundGameAudioEnabled { get; set; }
    public bool AdminEscEnabled { get; set; }
    // Streamer defaults follow CefBridgeRuntime's.
    public bool StreamerMode { get; set; }
    public bool StreamerNicknameEnabled { get; set; } = true;
    public string StreamerId { get; set; } = "07";
    public bool StreamerAdminId { get; set; }
    public bool StreamerHideAccessories { get; set; }
    public bool StreamerHideChat { get; set; }
    public bool StreamerHideTime { get; set; } = true;
    public bool StreamerHideDate { get; set; } = true;
    public string StreamerServerLogo { get; set; } = "ZENRAVIA";
    public string StreamerBalanceInput { get; set; } = "999999999";
    public long StreamerFakeBalance { get; set; } = 999_999_999;
    public string StreamerBankBalance { get; set; } = "999999999";
    public string StreamerPhoneNumber { get; set; } = "777";
    public string StreamerPhoneBalance { get; set; } = "999999";
    public bool StreamerMaxSkills { get; set; }
    public bool StreamerFullProfile { get; set; } = true;
    public bool StreamerHideVehicles { get; set; } = true;
    public Dictionary<string, string> StreamerProfile { get; set; } = new() { ["level"] = "", ["experience"] = "", ["family"] = "", ["familyId"] = "" };
    public bool AutoSpawnEnabled { get; set; }
    public double AutoSpawnDelay { get; set; } = 1;
    public string AutoSpawnPoint { get; set; } = "last";
    public bool AutoReconnectEnabled { get; set; }
    public bool AutoPasswordEnabled { get; set; }
    public string AutoPasswordSecret { get; set; } = "";
    /// <summary>Relog point key → hotkey.</summary>
    public Dictionary<string, RelogHotkey> RelogHotkeys { get; set; } = [];
    public RelogHotkey FishingFinishHotkey { get; set; } = new();
    public bool FishingBoatMode { get; set; }

    /// <summary>
    /// A missing or unreadable file gives the defaults. Objects added in this version join the stored list, and the
    /// game folder chosen on the general page is handed to GameInstallation.
    /// </summary>
    internal static Settings Load()
    {
        Settings settings;
        try { settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), JsonOptions) ?? new(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { settings = new(); }
        AddNewObjects(settings.Objects);
        GameInstallation.Configure(settings.GameDirectoryOverride);
        return settings;
    }

    /// <summary>Written to a side file and moved over, so a cut write never replaces the saved file.</summary>
    internal void Save()
    {
        try { File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this, JsonOptions)); File.Move(FilePath + ".tmp", FilePath, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Reads a Thelupa configuration: {"objects":[{"id":3227,"name":"…","color":"#RRGGBB" or "#AARRGGBB","enabled":true}]}.
    /// A missing key, a value of the wrong kind or a bad colour throws.
    /// </summary>
    internal static List<ObjectRule> Import(string text)
    {
        using var document = JsonDocument.Parse(text);
        return document.RootElement.GetProperty("objects").EnumerateArray().Select(item =>
        {
            var color = item.GetProperty("color").GetString()!.TrimStart('#');
            var argb = uint.Parse(color, NumberStyles.HexNumber, CultureInfo.InvariantCulture) | (color.Length <= 6 ? 0xFF000000 : 0);
            return new ObjectRule { Id = item.GetProperty("id").GetInt32(), Name = item.GetProperty("name").GetString() ?? "", Argb = unchecked((int)argb),
                Enabled = !item.TryGetProperty("enabled", out var enabled) || enabled.GetBoolean() };
        }).ToList();
    }

    /// <summary>Objects this client marks that a configuration made elsewhere does not list: the portals and the code digits 0–9.</summary>
    private static IEnumerable<ObjectRule> NewObjects() =>
        new[] { new ObjectRule { Id = 13157, Name = "Портал", Argb = unchecked((int)0xFF7C4DFF) }, new ObjectRule { Id = 13161, Name = "Мистический портал", Argb = unchecked((int)0xFFB388FF) } }
            .Concat(Enumerable.Range(0, 10).Select(digit => new ObjectRule { Id = 18060 + digit, Name = $"Цифра {digit}", Argb = unchecked((int)0xFFFFD54F) }));

    /// <summary>Appends each new object whose id the list lacks; existing rules stay as they are.</summary>
    internal static void AddNewObjects(List<ObjectRule> objects) =>
        objects.AddRange(NewObjects().Where(rule => objects.All(known => known.Id != rule.Id)));

    /// <summary>Without module access the overlay starts switched off; everything else is kept.</summary>
    internal Settings ForFreeModule()
    {
        var copy = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(this, JsonOptions), JsonOptions)!;
        copy.OverlayEnabled = false;
        return copy;
    }

    /// <summary>Blank, or a whole number from 0 written in ASCII digits (any length).</summary>
    internal static bool ValidBalance(string text) => string.IsNullOrWhiteSpace(text) || text.Trim().All(char.IsAsciiDigit);

    /// <summary>The HUD shows at most 999 999 999; blank is 0.</summary>
    internal static long HudBalance(string text) =>
        string.IsNullOrWhiteSpace(text) ? 0 : long.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? Math.Min(value, 999_999_999) : 999_999_999;
}

/// <summary>A key binding: virtual-key code (0 = unassigned) and modifiers Alt=1, Ctrl=2, Shift=4, Win=8.</summary>
public sealed class RelogHotkey
{
    public int Key { get; set; }
    public int Modifiers { get; set; }
}
