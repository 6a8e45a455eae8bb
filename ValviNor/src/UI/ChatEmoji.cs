/*
 * Builds an emoji picker for chat from a catalog embedded in the assembly and remembers favorites
 * and recent picks across sessions. Images are decoded from embedded PNGs on first use and cached
 * by code. Unknown emoji fall back to font rendering. CreatePanel loads the saved preferences
 * once, then rebuilds its grid from the catalog whenever the search text, the category or a
 * favorite changes. Open wraps that panel in a popup and records each pick as most recent before
 * passing it on. Favorite toggles and picks both rewrite the preference file through Save.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValviNor.UI;

internal static class ChatEmoji
{
    /// <summary>
    /// One catalog row: the emoji text itself, the code that names its embedded image, a display
    /// name used by search and tooltips, and the category used for grouping and the category
    /// buttons.
    /// </summary>
    internal sealed record Entry(
        string Emoji,
        string Code,
        string Name,
        string Category);

    /// <summary>
    /// Read once, when the class is first touched, and shared by every panel; lookups elsewhere
    /// compare against Emoji with exact string equality.
    /// </summary>
    internal static readonly Entry[] Catalog = ReadCatalog();

    /// <summary>
    /// Decoded bitmaps keyed by Code, so each image resource is decoded at most once per process.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> images = [];
    /// <summary>
    /// Set by Load before it reads the file, so a failed read is not retried and later panels start
    /// with whatever was loaded.
    /// </summary>
    private static bool loaded;
    private static readonly HashSet<string> favorites = [];
    private static readonly List<string> recent = [];

    private static Entry[] ReadCatalog()
    {
        using var stream = typeof(ChatEmoji).Assembly
            .GetManifestResourceStream("Zenravia.Emoji.Catalog")!;
        return JsonSerializer.Deserialize<Entry[]>(stream)!;
    }

    /// <summary>
    /// Looks the emoji up in Catalog; a match yields a sized Image backed by the cached bitmap, and
    /// any other string is drawn as text with the emoji font at the same size.
    /// </summary>
    internal static FrameworkElement Image(string emoji, double size = 22)
    {
        var code = Catalog.FirstOrDefault(e => e.Emoji == emoji)?.Code;
        if (code is null)
        {
            return new TextBlock
            {
                Text = emoji, FontSize = size,
                FontFamily = new FontFamily("Segoe UI Emoji"),
            };
        }
        if (!images.TryGetValue(code, out var source))
        {
            using var stream = typeof(ChatEmoji).Assembly.GetManifestResourceStream(
                "Zenravia.Emoji." + code + ".png")!;
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad makes the bitmap decode everything during EndInit, which is required because
            // the resource stream is disposed when this block ends.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // Freezing makes the cached bitmap immutable, so one instance can back every Image
            // created afterwards.
            bitmap.Freeze();
            source = bitmap;
            images[code] = source;
        }
        return new Image
        {
            Source = source, Width = size, Height = size,
            Stretch = Stretch.Uniform,
        };
    }

    /// <summary>
    /// Fills favorites and recent from the preference file, keeping only strings present in
    /// Catalog, so later lookups by emoji always find an entry.
    /// </summary>
    private static void Load()
    {
        if (loaded) return;
        loaded = true;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(
                Path.Combine(Settings.Folder, "chat-emoji.json")));
            // Favorites go into a set, so duplicates collapse; Recent keeps the file's order,
            // newest first.
            foreach (var e in doc.RootElement.GetProperty("Favorites").EnumerateArray())
                if (Catalog.Any(c => c.Emoji == e.GetString())) favorites.Add(e.GetString()!);
            foreach (var e in doc.RootElement.GetProperty("Recent").EnumerateArray())
                if (Catalog.Any(c => c.Emoji == e.GetString())) recent.Add(e.GetString()!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException)
        {
            // A missing or damaged preference file simply resets picker memory.
        }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file and then moves it over the target, so the real
    /// file is replaced in one step rather than left half written.
    /// </summary>
    private static void Save()
    {
        string? temp = null;
        try
        {
            Directory.CreateDirectory(Settings.Folder);
            var target = Path.Combine(Settings.Folder, "chat-emoji.json");
            temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new
            {
                Favorites = favorites.ToArray(),
                Recent = recent.Take(24).ToArray(),
            }));
            File.Move(temp, target, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Losing picker preferences must not interrupt sending emoji.
        }
        finally
        {
            // After a successful move the temporary file no longer exists and the delete does
            // nothing; after a failed write it removes the leftover.
            if (temp is not null)
            {
                try { File.Delete(temp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Shows the picker under target; StaysOpen false closes it when the user clicks elsewhere.
    /// </summary>
    internal static void Open(FrameworkElement target, Action<string> select)
    {
        var popup = new Popup
        {
            PlacementTarget = target,
            Placement = PlacementMode.Bottom,
            VerticalOffset = 5,
            AllowsTransparency = true,
            StaysOpen = false,
            PopupAnimation = PopupAnimation.Fade,
        };
        popup.Child = CreatePanel(emoji =>
        {
            // Removing before inserting keeps each emoji once in recent and moves a repeat pick to
            // the front, e.g. picking B with recent [A, B, C] gives [B, A, C].
            recent.Remove(emoji);
            recent.Insert(0, emoji);
            Save();
            select(emoji);
            popup.IsOpen = false;
        });
        popup.Child.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                popup.IsOpen = false;
                // Returns keyboard focus to the control that opened the popup, since closing it
                // would otherwise leave focus nowhere useful.
                target.Focus();
                e.Handled = true;
            }
        };
        popup.IsOpen = true;
    }

    /// <summary>
    /// Builds a standalone picker; select receives the chosen emoji text and is called for every
    /// tile click, so callers decide whether to close anything.
    /// </summary>
    internal static FrameworkElement CreatePanel(Action<string> select)
    {
        // Must run before Render, which reads favorites and recent.
        Load();
        var root = new Border
        {
            Width = 380, Height = 450,
            Background = AppTheme.Token("ChatRail"),
            BorderBrush = AppTheme.Token("ChatLine"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(12),
        };
        // The tile template refers to ChatFieldBrush and ActiveBrush as dynamic resources, which
        // resolve through this merged theme dictionary.
        root.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/Zenravia.Next.Client;component/UI/Theme.xaml", UriKind.Relative)
        });
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The third row takes the remaining height, so only the emoji list scrolls while the
        // header, the category row and the hint stay put.
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Child = grid;

        // Header and instant search
        var header = new StackPanel();
        header.Children.Add(new TextBlock
        {
            Text = "Выбрать реакцию", Foreground = AppTheme.Token("Text"),
            FontWeight = FontWeights.SemiBold, FontSize = 14,
        });
        var searchHost = new Grid { Margin = new Thickness(0, 10, 0, 9) };
        var search = new TextBox { MaxLength = 100,
            Background = AppTheme.Token("ChatField"),
            Padding = new Thickness(10, 7, 10, 7) };
        var placeholder = new TextBlock
        {
            Text = "Поиск эмодзи…", Foreground = AppTheme.Token("Muted"),
            Margin = new Thickness(11, 8, 0, 0), IsHitTestVisible = false
        };
        searchHost.Children.Add(search);
        searchHost.Children.Add(placeholder);
        header.Children.Add(searchHost);
        grid.Children.Add(header);

        var categories = new WrapPanel { Margin = new Thickness(0, 0, 0, 9) };
        Grid.SetRow(categories, 1);
        grid.Children.Add(categories);
        var body = new StackPanel();
        var scroller = new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(scroller, 2);
        grid.Children.Add(scroller);

        var hint = new TextBlock
        {
            FontSize = 10, Foreground = AppTheme.Token("Muted"),
            Margin = new Thickness(0, 10, 0, 0),
        };
        hint.Inlines.Add(new Run("ПКМ — в избранное · "));
        var credits = new Hyperlink(new Run("Twemoji · CC BY 4.0"))
            { Foreground = AppTheme.Token("Muted") };
        credits.Click += (_, _) => Process.Start(new ProcessStartInfo(
            "https://github.com/jdecked/twemoji/blob/main/LICENSE-GRAPHICS")
            { UseShellExecute = true });
        hint.Inlines.Add(credits);
        Grid.SetRow(hint, 3);
        grid.Children.Add(hint);

        // Standard picker item scaled into a compact emoji tile
        var tileStyle = (System.Windows.Style)XamlReader.Parse(
            "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Button\">" +
            "<Setter Property=\"Width\" Value=\"40\"/><Setter Property=\"Height\" Value=\"40\"/>" +
            "<Setter Property=\"Margin\" Value=\"1\"/><Setter Property=\"Padding\" Value=\"5\"/>" +
            "<Setter Property=\"Cursor\" Value=\"Hand\"/><Setter Property=\"Template\">" +
            "<Setter.Value><ControlTemplate TargetType=\"Button\"><Border x:Name=\"Tile\" " +
            "Background=\"Transparent\" CornerRadius=\"6\" Padding=\"{TemplateBinding Padding}\">" +
            "<ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/>" +
            "</Border><ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\">" +
            "<Setter TargetName=\"Tile\" Property=\"Background\" Value=\"{DynamicResource ChatFieldBrush}\"/>" +
            "</Trigger><Trigger Property=\"IsKeyboardFocused\" Value=\"True\">" +
            "<Setter TargetName=\"Tile\" Property=\"Background\" Value=\"{DynamicResource ActiveBrush}\"/>" +
            "</Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");

        // Current category key: empty shows all categories, ★ shows favorites, ◷ shows recent
        // picks, anything else is matched exactly against Entry.Category.
        string chosen = "";
        (string Key, string Title, string Sample)[] definitions =
        [
            ("", "Все", "😀"), ("★", "Избранное", "⭐"), ("◷", "Недавние", "👀"),
            ("Лица", "Лица", "😊"), ("Жесты", "Жесты", "👍"), ("Сердца", "Сердца", "❤️"),
            ("Символы", "Символы", "✨"), ("Еда", "Еда", "🍪"),
        ];
        for (var index = 0; index < definitions.Length; index++)
        {
            var item = definitions[index];
            var button = new Button
            {
                Content = Image(item.Sample, 20),
                Width = 40, Height = 32, Padding = new Thickness(6), Margin = new Thickness(1),
                ToolTip = item.Title, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            };
            button.Click += (_, _) =>
            {
                chosen = item.Key;
                // Clears every category button first, so only the clicked one stays highlighted;
                // before any click none is highlighted although the full list shows.
                foreach (Button b in categories.Children) b.Background = Brushes.Transparent;
                button.Background = AppTheme.Token("ChatField");
                Render();
                scroller.ScrollToTop();
            };
            categories.Children.Add(button);
        }

        search.TextChanged += (_, _) => { Render(); scroller.ScrollToTop(); };
        Render();

        // Rebuilds the whole list from scratch on every change instead of updating tiles in place.
        void Render()
        {
            body.Children.Clear();
            var query = search.Text.Trim();
            placeholder.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // An empty query keeps every entry; otherwise name and category match
            // case-insensitively and the emoji text matches by ordinal substring, so typing an
            // emoji itself finds it.
            var matches = Catalog.Where(e => query.Length == 0
                || e.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || e.Emoji.Contains(query)
                || e.Category.Contains(query, StringComparison.OrdinalIgnoreCase));
            if (chosen == "★")
            {
                matches = matches.Where(e => favorites.Contains(e.Emoji));
            }
            else if (chosen == "◷")
            {
                // Recent replaces the query result entirely, keeps pick order rather than catalog
                // order, and filters on name and emoji only, not on category.
                matches = recent.Select(e => Catalog.First(c => c.Emoji == e))
                    .Where(e => query.Length == 0
                        || e.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                        || e.Emoji.Contains(query));
            }
            else if (chosen.Length > 0)
            {
                matches = matches.Where(e => e.Category == chosen);
            }
            // Favorites and recent collapse into one titled group, while other views group by
            // category in the order each category first appears in the catalog, e.g. a query
            // matching only a face and a heart gives two groups.
            var groups = matches.GroupBy(e => chosen == "★"
                ? "Избранное" : chosen == "◷" ? "Недавние" : e.Category).ToArray();
            if (groups.Length == 0)
            {
                body.Children.Add(new TextBlock
                {
                    Text = "Ничего не найдено",
                    Foreground = AppTheme.Token("Muted"), Margin = new Thickness(8, 24, 8, 24)
                });
            }
            foreach (var group in groups)
            {
                body.Children.Add(new TextBlock
                {
                    Text = group.Key, Foreground = AppTheme.Token("Muted"),
                    FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(5, 9, 0, 6),
                });
                var panel = new WrapPanel();
                foreach (var entry in group)
                {
                    var content = new Grid();
                    content.Children.Add(Image(entry.Emoji, 29));
                    if (favorites.Contains(entry.Emoji))
                    {
                        content.Children.Add(new TextBlock
                        {
                            Text = "★", FontSize = 10, Foreground = AppTheme.Token("Accent"),
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                            VerticalAlignment = System.Windows.VerticalAlignment.Top,
                            Margin = new Thickness(0, -5, -5, 0)
                        });
                    }
                    var button = new Button { Style = tileStyle, Content = content,
                        ToolTip = entry.Name };
                    button.Click += (_, _) => select(entry.Emoji);
                    button.PreviewMouseRightButtonUp += (_, e) =>
                    {
                        // Toggles membership: Remove returns false when the emoji was not a
                        // favorite, which then adds it.
                        if (!favorites.Remove(entry.Emoji)) favorites.Add(entry.Emoji);
                        Save();
                        // Re-rendering refreshes the star badges and, in the favorites view, drops
                        // an emoji that was just removed.
                        Render();
                        // Marking the event handled stops it from routing further once the toggle
                        // is done.
                        e.Handled = true;
                    };
                    panel.Children.Add(button);
                }
                body.Children.Add(panel);
            }
        }
        return root;
    }
}
