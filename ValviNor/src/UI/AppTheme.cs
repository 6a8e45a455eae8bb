/*
 * Keeps one shared palette of named colours for the whole interface, chosen from a theme name
 * (dark, light or amazing) and an accent, and read from or written to two small JSON files through
 * ThemeFile. Views get colours in two ways: as brushes bound to the palette's indexer through
 * Token, or by having Track and RefreshTree walk an element tree and swap hard-coded solid brushes
 * for bound ones. In the second case, Key guesses a palette key from each colour. Set and
 * SetAccent rebuild the dictionary and raise an indexer change, which makes every bound brush pick
 * up the new colours at once.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Text.Json;
using System.Windows.Threading;
using Binding = System.Windows.Data.Binding;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Control = System.Windows.Controls.Control;

namespace ValviNor.UI
{
    public sealed class AppTheme : INotifyPropertyChanged
    {
        /// <summary>
        /// The constructor reads the saved theme from FilePath, then fills the colour dictionary.
        /// </summary>
        public static AppTheme Current { get; } = new();
        /// <summary>
        /// When this is set, it replaces the settings-folder path, and FilePath reads it again on
        /// every save.
        /// </summary>
        internal static string? PreferencePathOverride;
        private static string FilePath => PreferencePathOverride
            ?? Path.Combine(Settings.Folder, "interface-theme.json");
        public event PropertyChangedEventHandler? PropertyChanged; public event Action? Changed;
        public string Name { get; private set; } = "dark"; public string Accent { get; private set; } = "violet";
        private readonly Dictionary<string, Color> colors = new();
        private AppTheme()
        {
            (Name, Accent) = ThemeFile.Read(FilePath);
            SetColors();
        }
        /// <summary>
        /// Unknown keys fall back to the Text colour instead of throwing, so a misspelled token
        /// simply shows in the text colour.
        /// </summary>
        public Color this[string key] => colors.GetValueOrDefault(key, colors["Text"]);
        private static string Normalize(string? name) => ThemeFile.Normalize(name);
        public bool Set(string name, bool save = true)
        {
            Name = Normalize(name); SetColors();
            // "Item[]" is the property name WPF bindings use for an indexer, so raising it
            // refreshes every brush made by Token. Notifying happens before saving, so the
            // interface switches even when the write fails and false is returned.
            PropertyChanged?.Invoke(this, new("Item[]")); PropertyChanged?.Invoke(this, new(nameof(Name))); Changed?.Invoke();
            if (!save) return true;
            return ThemeFile.Write(FilePath, Name, Accent);
        }
        public bool SetAccent(string accent, bool persist = true)
        {
            // Any accent outside the five listed values becomes violet. The amazing theme always
            // takes red, so choosing an accent while in amazing switches the theme to light, where
            // the accent shows.
            Accent = accent is "blue" or "teal" or "green" or "orange" or "red" ? accent : "violet";
            return Set(Name == "amazing" ? "light" : Name, persist);
        }

        public static Color AccentColor(string accent, bool dark) => (Color)ColorConverter.ConvertFromString(accent switch
        {
            "blue" => dark ? "#83B6FF" : "#245BA8",
            "teal" => dark ? "#65DDD4" : "#146F70",
            "green" => dark ? "#83D5A2" : "#287246",
            "orange" => dark ? "#F6B574" : "#A95313",
            "red" => dark ? "#F296A5" : "#B92B43",
            _ => dark ? "#B39AF5" : "#6542B0",
        });

        /// <summary>
        /// Each channel is mixed linearly and then truncated by the byte cast. Example:
        /// Blend(#0C0B10, #B39AF5, 0.20) gives R = 12*0.8 + 179*0.2 = 45.4 → 45, G = 39.6 → 39 and
        /// B = 61.8 → 61.
        /// </summary>
        private static Color Blend(Color a, Color b, double mix) => Color.FromRgb(
            (byte)(a.R * (1 - mix) + b.R * mix), (byte)(a.G * (1 - mix) + b.G * mix), (byte)(a.B * (1 - mix) + b.B * mix));
        private void SetColors()
        {
            // The three tables and the names array are index-aligned at 14 entries each. Any name
            // other than light or amazing gets the dark table.
            string[] values = Name switch
            {
                "light" => ["#ECEBF2", "#FAFAFC", "#FFFFFF", "#F4F2F8", "#B9B2C7", "#211D2C", "#625B70", "#6542B0", "#E5DAF7", "#FFFFFF", "#24836C", "#B53E54", "#3F3656", "#A49AB4"],
                "amazing" => ["#F7F7F8", "#FFFFFF", "#FFFFFF", "#F1F1F3", "#E2E2E6", "#25252C", "#797981", "#D52D35", "#FBE6E8", "#FFFFFF", "#238651", "#C53245", "#871B25", "#E8E8EC"],
                _ => ["#0C0B10", "#111016", "#17151E", "#211D2B", "#40394D", "#F0EDF5", "#B1A8BE", "#B39AF5", "#292238", "#191323", "#91D4BC", "#F28296", "#1C1729", "#3E354C"]
            };
            string[] names = ["Canvas", "Sidebar", "Card", "Surface", "Line", "Text", "Muted", "Accent", "Active", "OnAccent", "Success", "Error", "Hero", "Scroll"];
            for (int i = 0; i < names.Length; i++) colors[names[i]] = (Color)ColorConverter.ConvertFromString(values[i]);
            // Accent, Active and, later, Scroll overwrite their table slots, so editing those
            // slots has no effect. The dark-mode accent shades are used only in the dark theme,
            // and amazing is forced to red.
            colors["Accent"] = AccentColor(Name == "amazing" ? "red" : Accent, Name == "dark");
            colors["Active"] = Blend(colors["Canvas"], colors["Accent"], Name == "dark" ? 0.20 : 0.13);
            // Hero is built the same way in every theme, from a fixed dark base plus 10% of the
            // dark-mode shade of Accent. It uses Accent directly, without the red override applied
            // to the Accent key.
            colors["Hero"] = Blend((Color)ColorConverter.ConvertFromString("#15111D"), AccentColor(Accent, true), 0.10);
            colors["ErrorSurface"] = (Color)ColorConverter.ConvertFromString(Name == "dark" ? "#38212D" : "#FCE8EC");
            colors["SuccessSurface"] = (Color)ColorConverter.ConvertFromString(Name == "dark" ? "#1C3029" : "#E2F3EC");
            SetComponentColors();
        }

        private void SetComponentColors()
        {
            string[] componentNames = ["NeedsHygiene", "NeedsToilet", "NeedsSatiety", "NeedsWater"];
            // Only the light theme gets the darker set of these values. Amazing shares the
            // dark-theme values here.
            string[] componentValues = Name == "light" ? ["#22815B", "#7051AB", "#9A6E08", "#12789D"] : ["#80D6AA", "#B7A0F0", "#EAC865", "#56BBE9"];
            for (int i = 0; i < componentNames.Length; i++) colors[componentNames[i]] = (Color)ColorConverter.ConvertFromString(componentValues[i]);
            bool dark = Name == "dark";
            colors["Scroll"] = (Color)ColorConverter.ConvertFromString(dark ? "#202126" : "#B6BBC5");
            // The chat keys copy the values present at this moment rather than linking to them, so
            // they stay current only because SetColors runs this method again after every change.
            foreach ((string chat, string shared) in new[] { ("ChatCanvas", "Card"), ("ChatRail", "Card"), ("ChatHover", "Surface"), ("ChatField", "Surface"), ("ChatLine", "Line") })
                colors[chat] = colors[shared];
            colors["AdBuy"] = (Color)ColorConverter.ConvertFromString(dark ? "#9BC6FF" : "#245BA8");
            colors["AdBuySurface"] = (Color)ColorConverter.ConvertFromString(dark ? "#1E3048" : "#E4EEFC");
            colors["AdCategory"] = (Color)ColorConverter.ConvertFromString(dark ? "#CAB4FF" : "#67449C");
            colors["AdCategorySurface"] = (Color)ColorConverter.ConvertFromString(dark ? "#30263F" : "#EEE6FA");
            colors["MentionSurface"] = (Color)ColorConverter.ConvertFromString(dark ? "#342D25" : "#FFF0C7");
            colors["MentionHover"] = (Color)ColorConverter.ConvertFromString(dark ? "#413629" : "#FFE7A3");
            colors["MentionText"] = (Color)ColorConverter.ConvertFromString(dark ? "#F6D779" : "#755000");
            colors["MentionMark"] = (Color)ColorConverter.ConvertFromString(dark ? "#E9B949" : "#B57800");
            string[] serverNames = ["RED", "YELLOW", "GREEN", "AZURE", "SILVER", "ROSE", "BLACK", "SKY", "TITAN", "X", "FIRE", "LIME", "NIGHT"];
            string[] serverValues = dark
                ? ["#F47C85", "#E5C56C", "#80D6A0", "#74BDF5", "#CDD1DC", "#F49AC2", "#A9ACB7", "#86D8EF", "#C4A2F0", "#B48CFF", "#FAA16F", "#B8D979", "#9DABDF"]
                : ["#B22E43", "#85600B", "#267342", "#1C6598", "#59606E", "#A72D69", "#444954", "#236B84", "#7048A0", "#6D38A5", "#AB4A13", "#586F18", "#4C5C9B"];
            // Each key is "Server" plus a name, for example ServerRED. Both value arrays line up
            // with serverNames, 13 entries each.
            for (int i = 0; i < serverNames.Length; i++) colors["Server" + serverNames[i]] = (Color)ColorConverter.ConvertFromString(serverValues[i]);
        }
        public static SolidColorBrush Token(string key)
        {
            // Each call makes a new brush with a one-way binding to Current's indexer, so the
            // brush's colour follows every later Set call.
            var brush = new SolidColorBrush();
            BindingOperations.SetBinding(brush, SolidColorBrush.ColorProperty, new Binding("[" + key + "]") { Source = Current, Mode = BindingMode.OneWay });
            return brush;
        }
        internal static string? Key(Color c)
        {
            // The tests run in order and the first match wins, and fully transparent colours are
            // left alone. Example: #B39AF5 (179, 154, 245) fails the first three tests. Then B =
            // 245 is greater than 155 and greater than 179*1.25 = 223.75, and G = 154 is greater
            // than 90, so it maps to Accent. #FFFFFF maps to Text.
            if (c.A == 0) return null;
            if (c.R > 220 && c.G > 220 && c.B > 220) return "Text";
            if (c.R < 95 && c.G < 135 && c.B < 160) return "Surface";
            if (c.G > 145 && c.G > c.R * 1.25 && c.G > c.B * 0.8) return "Accent";
            if (c.B > 155 && c.B > c.R * 1.25 && c.G > 90) return "Accent";
            if (c.R >= 100 && Math.Abs(c.R - c.G) < 65 && Math.Abs(c.G - c.B) < 65) return "Muted";
            return null;
        }
        public static SolidColorBrush Brush(string value)
        {
            var color = (Color)ColorConverter.ConvertFromString(value); string? key = Key(color);
            // A colour that Key cannot place keeps a fixed brush, which will not follow theme
            // changes.
            return key == null ? new(color) : Token(key);
        }
        /// <summary>
        /// Weak keys let tracked roots be garbage-collected. The stored value only marks that a
        /// root has already been set up.
        /// </summary>
        private static readonly ConditionalWeakTable<FrameworkElement, object> tracked = new();
        internal static void Track(FrameworkElement root)
        {
            // A repeat call for the same root returns here, so handlers are never attached twice.
            if (tracked.TryGetValue(root, out _)) return;
            tracked.Add(root, new());
            // Корневой элемент сам получает кисть текста, а его потомки
            // наследуют её.
            root.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            root.Loaded += (_, _) => RefreshTree(root);
            // The Loaded handler covers each later load. The call queued at Loaded priority also
            // refreshes a root that has already loaded, since its Loaded event would not come
            // again.
            root.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => RefreshTree(root));
        }

        internal static void RefreshTree(DependencyObject root)
        {
            // Only the logical tree is walked, so elements created inside control templates are
            // not visited.
            foreach (var item in Walk(root).ToArray())
            {
                // Borders tagged server-badge keep their own colours, and so do TextBlocks placed
                // directly inside them.
                if (item is Border serverBadge
                    && serverBadge.Tag as string == "server-badge") continue;
                if (item is Border border)
                {
                    // A gradient cannot map to a single key, so gradient backgrounds become the
                    // Card colour.
                    if (border.Background is GradientBrush) border.Background = Token("Card");
                    else BindBrush(border, Border.BackgroundProperty);
                    BindBrush(border, Border.BorderBrushProperty);
                }
                if (item is Control control)
                {
                    BindBrush(control, Control.ForegroundProperty);
                    BindBrush(control, Control.BackgroundProperty);
                    BindBrush(control, Control.BorderBrushProperty);
                }
                if (item is TextBlock text)
                {
                    if (text.Parent is Border badge
                        && badge.Tag as string == "server-badge") continue;
                    BindBrush(text, TextBlock.ForegroundProperty);
                }
            }
        }

        private static void BindBrush(DependencyObject obj, DependencyProperty property)
        {
            // Only local solid brushes that are not already bound are rebound. Styled or inherited
            // values, data bindings and resource references are left alone, and running this again
            // changes nothing.
            if (obj.ReadLocalValue(property) is var local && (local == DependencyProperty.UnsetValue || local is System.Windows.Expression) ||
                obj.GetValue(property) is not SolidColorBrush brush || BindingOperations.IsDataBound(brush, SolidColorBrush.ColorProperty)) return;
            // The key is adjusted for each property. A white border maps Text to Line, a white
            // background maps Text to Card, and dark text that maps to Surface becomes Text.
            string? key = Key(brush.Color);
            if (key != null)
            {
                if (property == Border.BorderBrushProperty || property == Control.BorderBrushProperty)
                {
                    if (key is "Surface" or "Text" or "Muted") key = "Line";
                }
                else if (property == Border.BackgroundProperty || property == Control.BackgroundProperty)
                {
                    if (key is "Text") key = "Card";
                }
                else if (property == Control.ForegroundProperty || property == TextBlock.ForegroundProperty)
                {
                    // Видимый текст должен читаться и на светлом, и на тёмном
                    // фоне любого поддерживаемого режима. Поэтому независимо
                    // от конкретного цвета в памяти старый тёмный Surface
                    // превращается в общий непрозрачный Text.
                    if (key == "Surface") key = "Text";
                }
                obj.SetValue(property, Token(key));
            }
        }
        private static IEnumerable<DependencyObject> Walk(DependencyObject root)
        {
            yield return root;
            foreach (object? child in LogicalTreeHelper.GetChildren(root))
                if (child is DependencyObject item) foreach (var found in Walk(item)) yield return found;
        }
    }
    /// <summary>
    /// The saved theme: the name as JSON in the file, the accent beside it with an ".accent" suffix.
    /// </summary>
    internal static class ThemeFile
    {
        internal static string Normalize(string? name) => name is "light" or "amazing" ? name : "dark";

        internal static (string Name, string Accent) Read(string path)
        {
            // Each file is read on its own, so a missing or unreadable accent file still leaves a
            // valid name, and the reverse also holds. A failed read keeps the defaults dark and
            // violet.
            string name = "dark", accent = "violet";
            try { name = Normalize(JsonSerializer.Deserialize<string>(File.ReadAllText(path))); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
            try { accent = JsonSerializer.Deserialize<string>(File.ReadAllText(path + ".accent")) ?? "violet"; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
            // Loading the amazing theme always resets the accent to red, whatever the accent file
            // holds.
            if (name == "amazing") accent = "red";
            return (name, accent);
        }

        internal static bool Write(string path, string name, string accent)
        {
            string? temporary = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Each file is written to a uniquely named temporary file and then moved over the
                // target, so the target is replaced whole or not at all.
                temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(name));
                File.Move(temporary, path, true);
                // The accent is written only after the name has been moved into place. If this
                // second write fails, the new name is kept and false is returned.
                temporary = path + ".accent." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(accent));
                File.Move(temporary, path + ".accent", true); return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
            finally { try { if (temporary != null) File.Delete(temporary); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { } }
        }
    }
}
