/*
 * Holds the part of the main window that handles overlay scaling, the startup warm-up check and
 * the home page. `InitializeHudScale` hooks a one-shot timer and the closing event to a single
 * timer, `overlayScaleSaveTimer`. `CreateGlobalHudScaleSettings` restarts that timer on every
 * slider change, so saving waits until the user stops moving the slider. `ModuleStartupWarmCheck`
 * prepares the code and digit artwork in the background, builds a headless window and checks that
 * disposing one panel leaves shared artwork usable, then writes its timings as JSON.
 * `BuildHomePage` fills the menu's page content with a hero banner, one navigation tile per mode
 * and a Telegram footer.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Automation;
using WpfButton = System.Windows.Controls.Button;
using WpfGrid = System.Windows.Controls.Grid;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;

namespace ValviNor;

public sealed partial class MainWindow
{
    private void InitializeHudScale()
    {
        // The tick stops the timer before saving, so each burst of slider changes produces exactly
        // one save.
        overlayScaleSaveTimer.Tick += (_, _) =>
        {
            overlayScaleSaveTimer.Stop();
            Save();
        };
        // If a save is still pending when the form closes, it runs right away so the last slider
        // value is not lost; otherwise no extra save happens.
        FormClosing += (_, _) =>
        {
            // `Enabled` must be read before `Stop` clears it, because it is the only sign that a
            // save is still pending.
            var shouldSave = overlayScaleSaveTimer.Enabled;
            overlayScaleSaveTimer.Stop();
            if (shouldSave) Save();
            overlayScaleSaveTimer.Dispose();
        };
    }

    internal System.Windows.UIElement CreateGlobalHudScaleSettings()
    {
        var section = new WpfStackPanel();
        section.Children.Add(new WpfTextBlock { Text = "Масштаб игровых интерфейсов", FontSize = 18, FontWeight = System.Windows.FontWeights.SemiBold });
        section.Children.Add(new WpfTextBlock
        {
            Text = "Общий размер HUD, иконок и текста всех модулей. 0% — скрыть. Масштаб окна лаунчера меняется отдельно через Ctrl + колесо.",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Foreground = UI.AppTheme.Token("Muted"),
            Margin = new System.Windows.Thickness(0, 8, 0, 16)
        });

        var value = new WpfTextBlock
        {
            Text = $"Масштаб: {settings.OverlayScalePercent}%",
            FontSize = 13,
            Margin = new System.Windows.Thickness(0, 0, 0, 12)
        };
        // The stored percentage is clamped to 0–500 for display only; the setting itself is not
        // rewritten until the user moves the slider. With snapping at a tick frequency of 1, the
        // slider only lands on whole percents.
        var slider = new System.Windows.Controls.Slider
        {
            Minimum = 0,
            Maximum = 500,
            Value = Math.Clamp(settings.OverlayScalePercent, 0, 500),
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            SmallChange = 1,
            LargeChange = 10
        };
        AutomationProperties.SetName(slider, "Масштаб игрового интерфейса в процентах");
        // The handler is attached after `Value` is set in the initializer, so building the control
        // does not schedule a save.
        slider.ValueChanged += (_, _) =>
        {
            // The value is rounded to an int before storing, so a value such as 149.6 becomes 150
            // and matches the label.
            settings.OverlayScalePercent = (int)Math.Round(slider.Value);
            value.Text = $"Масштаб: {settings.OverlayScalePercent}%";
            // Stop followed by Start restarts the interval, which debounces saving. Dragging from
            // 100 to 200 fires many changes but saves once, after the last one plus the timer
            // interval.
            overlayScaleSaveTimer.Stop();
            overlayScaleSaveTimer.Start();
        };
        section.Children.Add(value);
        section.Children.Add(slider);

        // Both labels sit in the same single grid cell; the right-aligned one pins "500%" to the
        // far end, so the pair marks the slider's range.
        var scale = new WpfGrid { Margin = new System.Windows.Thickness(0, 7, 0, 0) };
        scale.Children.Add(new WpfTextBlock { Text = "0%", FontSize = 11, Foreground = UI.AppTheme.Token("Muted") });
        scale.Children.Add(new WpfTextBlock { Text = "500%", FontSize = 11, Foreground = UI.AppTheme.Token("Muted"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right });
        section.Children.Add(scale);

        var reset = new WpfButton { Content = "Вернуть 100%", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new System.Windows.Thickness(0, 14, 0, 0) };
        // Reset goes through `slider.Value`, so the normal `ValueChanged` path updates the setting
        // and label and schedules the save. If the value is already 100, no event fires and
        // nothing changes.
        reset.Click += (_, _) => slider.Value = 100;
        section.Children.Add(reset);

        return new System.Windows.Controls.Border
        {
            Child = section,
            Padding = new System.Windows.Thickness(24),
            CornerRadius = new System.Windows.CornerRadius(16),
            Background = UI.AppTheme.Token("Card"),
            BorderBrush = UI.AppTheme.Token("Line"),
            BorderThickness = new System.Windows.Thickness(1),
            Margin = new System.Windows.Thickness(0, 0, 0, 20)
        };
    }

    /// <summary>
    /// Any mismatch or draw failure throws before the file is written, so the "PASS" written at the
    /// end is only reached when every step has succeeded. The method blocks the calling thread
    /// while the preparation tasks run.
    /// </summary>
    internal static void ModuleStartupWarmCheck(string output)
    {
        // Renders a panel into a fixed 480×200 bitmap with fixed arguments and returns the PNG
        // bytes. Identical artwork therefore gives byte-identical arrays that can be compared
        // directly.
        byte[] Image(CodePanel panel)
        {
            using var bitmap = new Bitmap(480, 200);
            using (var graphics = Graphics.FromImage(bitmap)) panel.Draw(graphics, bitmap.Size, [1, 2, 3, 4], true, false);
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }

        // This stopwatch measures only the two asset preparations, which run at the same time and
        // are awaited together.
        var atlas = Stopwatch.StartNew();
        Task.WhenAll(DigitMarkers.PrepareAsync(), CodePanel.PrepareAsync()).GetAwaiter().GetResult();
        atlas.Stop();
        var visual = Stopwatch.StartNew();
        // Reading `Handle` forces the native window to be created, so the `uiConstructionMs`
        // timing includes that cost even though the window is never shown.
        using var window = new MainWindow(new Settings(), false, true);
        _ = window.Handle;
        window.DetachForLauncher();
        visual.Stop();
        using var preparedPanel = new CodePanel(false);
        byte[] expectedCode;
        // The reference image is drawn while this panel is alive; the panel is then disposed
        // before `preparedPanel` is drawn. Equal bytes show that disposing one panel left the
        // shared prepared artwork intact.
        using (var disposedPanel = new CodePanel(false)) expectedCode = Image(disposedPanel);
        if (!expectedCode.AsSpan().SequenceEqual(Image(preparedPanel))) throw new InvalidOperationException("Prepared atlas ownership or artwork changed after disposal");
        // The digit-marker check disposes one instance and then draws with the other. There is no
        // pixel comparison here; a failure shows up only as an exception thrown by `Draw`.
        using var preparedDisk = new DigitMarkers(false);
        using var diskOnly = new DigitMarkers(false);
        preparedDisk.Dispose();
        using (var bitmap = new Bitmap(96, 128))
        using (var graphics = Graphics.FromImage(bitmap)) diskOnly.Draw(graphics, 18060, 5, new Rectangle(0, 0, 96, 128), false);
        // `StartupTimings` entries are mapped from tuple items to named `Stage` and `Milliseconds`
        // fields, so the JSON has readable keys instead of `Item1` and `Item2`.
        File.WriteAllText(output, JsonSerializer.Serialize(new { backgroundPreparationMs = atlas.Elapsed.TotalMilliseconds, uiConstructionMs = visual.Elapsed.TotalMilliseconds, stages = window.StartupTimings.Select(step => new { Stage = step.Item1, Milliseconds = step.Item2 }), assetOwnership = "PASS" }));
        window.Close();
    }

    private void BuildHomePage()
    {
        var page = harvestMenu.PageContent;
        var hero = new WpfGrid();
        hero.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        // The second column has a fixed width of 200 so the circular mark keeps its size, while
        // the first column takes the remaining width for the text.
        hero.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(200) });
        var copy = new WpfStackPanel { Margin = new System.Windows.Thickness(30, 28, 0, 28) };
        var brand = CreateText("ZENRAVIA  /  AMAZING ONLINE", 10, "#59E4B2", "SemiBold");
        brand.FontFamily = new System.Windows.Media.FontFamily("Consolas");
        copy.Children.Add(brand);
        var headline = CreateText("Меньше рутины.\nБольше игры.", 34, "#F4F7FC", "Bold");
        headline.LineHeight = 42;
        headline.Margin = new System.Windows.Thickness(0, 14, 0, 12);
        copy.Children.Add(headline);
        copy.Children.Add(CreateText("Маркеры, подсказки и автоматизация —\nвсё для прохождения любимых мини-игр.", 13, "#A9B7C9", "Normal"));
        var actions = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 24, 0, 0) };
        // The numbers passed to `SelectPage` are menu page indices; they match the page values
        // used for the tiles below, where 7 is also the statistics tile.
        actions.Children.Add(CreateButton("Настроить программу  →", () => harvestMenu.SelectPage(1), true));
        actions.Children.Add(CreateButton("Моя статистика", () => harvestMenu.SelectPage(7), false));
        copy.Children.Add(actions);
        hero.Children.Add(copy);
        var mark = new WpfGrid { Margin = new System.Windows.Thickness(10, 20, 26, 20), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // The two ellipses and the image share one grid cell, so they stack as concentric layers
        // centred on each other.
        mark.Children.Add(new System.Windows.Shapes.Ellipse { Width = 156, Height = 156, Stroke = Brush("#738DCDD7"), StrokeThickness = 1 });
        mark.Children.Add(new System.Windows.Shapes.Ellipse { Width = 124, Height = 124, Stroke = Brush("#738DCDD7"), StrokeThickness = 1, Fill = Brush("#49376B85") });
        mark.Children.Add(new System.Windows.Controls.Image { Source = UI.BrandArtwork.Source, Width = 100, Height = 100, Stretch = System.Windows.Media.Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        WpfGrid.SetColumn(mark, 1);
        hero.Children.Add(mark);
        page.Children.Add(new System.Windows.Controls.Border { CornerRadius = new System.Windows.CornerRadius(16), BorderThickness = new System.Windows.Thickness(1), BorderBrush = Brush("#738DCDD7"), Background = new System.Windows.Media.LinearGradientBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#A6377E85"), (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#AA453866"), 25), Child = hero, Margin = new System.Windows.Thickness(0, 0, 0, 26) });

        // Tariffs are only inserted in demo mode, placed between the hero banner and the mode
        // list.
        if (demoMode) BuildDemoTariffs(page);

        page.Children.Add(CreateText("Выберите мини-игру", 19, "#EEF3FB", "SemiBold"));
        var intro = CreateText("У каждого режима — свои настройки. Начните с того, во что играете сейчас.", 12, "#929DB1", "Normal");
        intro.Margin = new System.Windows.Thickness(0, 6, 0, 16);
        page.Children.Add(intro);
        var grid = new UI.ModuleCardPanel { MinimumCardWidth = 260, MaximumCardWidth = 380, Gap = 18 };
        // Each entry's `Page` drives both the tile's icon, taken from `harvestMenu.PageGeometry`,
        // and the page opened on click. `Tone` colours the icon and the hover and focus borders.
        var modes = new (string Title, string Text, string Icon, string Tone, int Page)[]
        {
            ("Хижина в лесу", "Поиск цифр и подбор кода", "\uE80F", "#65D6A6", 2),
            ("Корабль-призрак", "Порталы, доски и противники", "\uE709", "#7DB9ED", 3),
            ("Потерянная кассета", "Телевизор, задания и Онрё", "\uE714", "#BF9BEC", 4),
            ("Хэллоуинская западня", "Выживший или маньяк — ваш выбор", "\uE7FC", "#F0B978", 5),
            ("Людоеды", "Ящики, персонажи и полезные объекты", "\uE8D4", "#EE929D", 6),
            ("Покинутые территории", "Зомби, люди, оружие и все объекты арены", "\uE80F", "#E99A72", 9),
            ("Статистика", "Время, награды и история прохождений", "\uE9D9", "#73CBDB", 7)
        };
        foreach (var mode in modes)
        {
            var stack = new WpfStackPanel { Margin = new System.Windows.Thickness(18) };
            var top = new WpfGrid();
            top.Children.Add(new System.Windows.Controls.Border { Width = 38, Height = 38, CornerRadius = new System.Windows.CornerRadius(11), Background = Brush("#80395A72"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Child = new System.Windows.Shapes.Path { Data = harvestMenu.PageGeometry(mode.Page), Width = 19, Height = 19, Stretch = System.Windows.Media.Stretch.Uniform, Stroke = Brush(mode.Tone), StrokeThickness = 1.5, StrokeLineJoin = System.Windows.Media.PenLineJoin.Round, StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center } });
            top.Children.Add(new WpfTextBlock { Text = "↗", Foreground = Brush("#76869D"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center, FontSize = 18 });
            stack.Children.Add(top);
            var title = CreateText(mode.Title, 14, "#EEF3FB", "SemiBold");
            title.Margin = new System.Windows.Thickness(0, 16, 0, 7);
            stack.Children.Add(title);
            var description = CreateText(mode.Text, 11, "#929DB1", "Normal");
            description.MinHeight = 30;
            stack.Children.Add(description);
            // Background and border brush are set on the button itself; the template below binds
            // to them, so they act as the resting look that the triggers override.
            var tile = new System.Windows.Controls.Button { Content = stack, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch, VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch, Background = Brush("#B5263E56"), BorderBrush = Brush("#617C9FB8"), BorderThickness = new System.Windows.Thickness(1), Padding = new System.Windows.Thickness(0), Margin = new System.Windows.Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, Tag = "demo-navigation" };
            // A custom template replaces the default button chrome so the tile keeps rounded
            // corners and its own colours. It is rebuilt on each iteration because the trigger
            // brushes depend on each mode's tone.
            var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
            var border = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            // Naming the border "Tile" lets the trigger setters target it by name; without the
            // name those setters would have nothing to apply to.
            border.Name = "Tile";
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(13));
            border.SetValue(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(System.Windows.Controls.Button.BackgroundProperty));
            border.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.TemplateBindingExtension(System.Windows.Controls.Button.BorderBrushProperty));
            border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(1));
            border.AppendChild(new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter)));
            template.VisualTree = border;
            var hover = new System.Windows.Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BackgroundProperty, Brush("#D039566F"), "Tile"));
            hover.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BorderBrushProperty, Brush(mode.Tone), "Tile"));
            template.Triggers.Add(hover);
            // The keyboard-focus trigger gives the same tone-coloured border as hover, so a tile
            // reached with Tab is visibly highlighted.
            var focusTrigger = new System.Windows.Trigger { Property = System.Windows.UIElement.IsKeyboardFocusedProperty, Value = true };
            focusTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BorderBrushProperty, Brush(mode.Tone), "Tile"));
            template.Triggers.Add(focusTrigger);
            tile.Template = template;
            // The lambda captures the loop variable, which in C# is a fresh variable on each
            // `foreach` iteration, so every tile opens its own page.
            tile.Click += (_, _) => harvestMenu.SelectPage(mode.Page);
            grid.Children.Add(tile);
        }
        page.Children.Add(grid);

        var footer = new WpfGrid { Margin = new System.Windows.Thickness(20, 17, 20, 17) };
        footer.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        // An auto-width column keeps the button at its natural size, while the star column lets
        // the note wrap in the remaining space.
        footer.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        var text = new WpfStackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        text.Children.Add(CreateText("Всегда на связи", 14, "#EEF3FB", "SemiBold"));
        var note = CreateText("Подписка, помощь и новости — в нашем Telegram.", 11, "#929DB1", "Normal");
        note.Margin = new System.Windows.Thickness(0, 5, 16, 0);
        text.Children.Add(note);
        footer.Children.Add(text);
        var telegram = CreateButton("Открыть Telegram  ↗", () =>
        {
            // In demo mode the button does nothing, so no external process is started.
            if (demoMode) return;
            // Shell execution hands the link to the system's default handler. Only
            // `Win32Exception` and `InvalidOperationException` are turned into a notice asking the
            // user to open the bot by hand; any other exception propagates.
            try { Process.Start(new ProcessStartInfo("https://t.me/valvinor_bot?start=client") { UseShellExecute = true }); }
            catch (Exception errorCaught) when (errorCaught is System.ComponentModel.Win32Exception or InvalidOperationException) { LicenseNotice.Show("Откройте бота вручную: @valvinor_bot", "Telegram"); }
        }, false);
        telegram.Background = Brush("#208BBB");
        telegram.BorderBrush = Brush("#208BBB");
        telegram.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        telegram.Tag = null;
        WpfGrid.SetColumn(telegram, 1);
        footer.Children.Add(telegram);
        page.Children.Add(new System.Windows.Controls.Border { Background = Brush("#B5263E56"), BorderBrush = Brush("#617C9FB8"), BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(13), Margin = new System.Windows.Thickness(0, 8, 0, 0), Child = footer });
    }
}
