/*
 * Builds the landing page of the shell and adds it to the shell's page content. It first sets the
 * header texts for page 0 and selects that page. It then adds a hero banner and a grid of section
 * cards, and each link or card calls SelectPage with its own page number. The layout reacts to
 * SizeChanged: the banner image collapses on narrow widths, and the card grid switches between one
 * and four columns. A second static class decodes two embedded bitmap resources once, freezing
 * them so they can be shared.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace ValviNor.UI;

internal static class BasicOverview
{
    internal static void Build(HarvestShell shell)
    {
        // Subscribed before the SelectPage(0) call below; the handler rewrites the header only for
        // page 0 and leaves other pages' headers untouched, and the null-forgiving casts assume
        // the shell defines both named TextBlocks.
        shell.PageSelected += page =>
        {
            if (page == 0)
            {
                ((TextBlock)shell.FindName("PageTitle")!).Text = "База";
                ((TextBlock)shell.FindName("PageSubtitle")!).Text = "Инструменты для повседневной игры";
            }
        };
        shell.SelectPage(0);
        var pageContent = shell.PageContent;
        var hero = new Grid { MinHeight = 190 };
        // This 310-pixel image column is only a starting width; the hero SizeChanged handler below
        // recomputes it on every resize.
        hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(310) });
        hero.ColumnDefinitions.Add(new ColumnDefinition());
        var artwork = new Border { Child = new Image { Source = AccountView.LoadImage("Zenravia.Module.Basic.Banner", 900), Stretch = Stretch.UniformToFill }, ClipToBounds = true };
        hero.Children.Add(artwork);
        var copy = new StackPanel { Margin = new Thickness(26, 22, 26, 22), VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(new TextBlock { Text = "ВАШ ИГРОВОЙ ПОМОЩНИК", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = AppTheme.Token("Accent"), Margin = new Thickness(0, 0, 0, 9) });
        copy.Children.Add(new TextBlock { Text = "Всё нужное — под рукой", FontSize = 25, FontWeight = FontWeights.SemiBold, Foreground = AppTheme.Token("Text"), TextWrapping = TextWrapping.Wrap });
        copy.Children.Add(new TextBlock { Text = "Находите контакты и объявления, общайтесь и следите за событиями своего сервера.", FontSize = 13, LineHeight = 20, Foreground = AppTheme.Token("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 12), MaxWidth = 650, HorizontalAlignment = HorizontalAlignment.Left });
        var links = new WrapPanel();
        // Each tuple pairs a button label with the page number it opens; C# foreach gives each
        // iteration its own page variable, so every lambda captures its own target.
        foreach (var (label, page) in new[] { ("Объявления", 14), ("Диалоги", 12) })
        {
            var link = new Button { Content = label + "  →", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 0, 8, 0), FontSize = 12 };
            link.Click += (_, _) => shell.SelectPage(page);
            links.Children.Add(link);
        }
        copy.Children.Add(links);
        Grid.SetColumn(copy, 1);
        hero.Children.Add(copy);
        var heroCard = new Border { Child = hero, Background = AppTheme.Token("Card"), BorderBrush = AppTheme.Token("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), ClipToBounds = true };
        // ClipToBounds only clips to the rectangular bounds, so a rounded clip of the new size
        // with the same 12-pixel radius as CornerRadius keeps the banner image inside the card's
        // rounded corners.
        heroCard.SizeChanged += (_, e) => heroCard.Clip = new RectangleGeometry(new Rect(e.NewSize), 12, 12);
        pageContent.Children.Add(heroCard);
        // Example: at width 1000 the image column becomes 340 (1000 × .34). At 1200 the value 408
        // is capped to 380. At 600 the width is under 670, so the column becomes 0 and the artwork
        // collapses, leaving the copy the full width.
        hero.SizeChanged += (_, _) => { var narrow = hero.ActualWidth < 670; hero.ColumnDefinitions[0].Width = new GridLength(narrow ? 0 : Math.Min(380, hero.ActualWidth * .34)); artwork.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible; };
        var head = new DockPanel { Margin = new Thickness(0, 24, 0, 13) };
        head.Children.Add(new TextBlock { Text = "Разделы модуля", FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = AppTheme.Token("Text") });
        pageContent.Children.Add(head);
        // The -12 right margin cancels the 12-pixel right margin each card carries, so the last
        // column ends flush with the content edge.
        var cards = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, -12, 0) };
        pageContent.Children.Add(cards);
        // Each entry holds the page number passed to SelectPage, the card title, its description
        // and an icon in WPF path markup that Geometry.Parse turns into a shape.
        foreach (var (page, title, copyText, icon) in new[] {
            (20, "Нужды", "Здоровье и потребности персонажа", "M12,1 C10,6 4,11 4,16 A8,8 0 0 0 20,16 C20,11 14,6 12,1 Z"),
            (11, "Телефонная книга", "Контакты и номера игроков", "M3,2 L17,2 17,20 3,20 Z M7,6 L13,6 M7,10 L13,10 M7,14 L11,14"),
            (12, "Диалоги", "SMS и история звонков", "M2,3 L20,3 20,16 9,16 4,21 4,16 2,16 Z M6,7 L16,7 M6,11 L13,11"),
            (14, "Объявления", "Покупки, продажи и поиск предложений", "M3,7 L10,7 18,3 18,17 10,13 3,13 Z M6,13 L8,20 11,20 9,13"),
            (15, "Павильон", "История покупок и продаж", "M2,8 L5,2 17,2 20,8 Z M4,8 L4,20 18,20 18,8 M8,20 L8,13 14,13 14,20"),
            (16, "Ограбления домов", "События и состояние вашего дома", "M2,10 L11,2 20,10 M5,8 L5,20 17,20 17,8 M9,20 L9,14 13,14 13,20"),
            (17, "Мероприятия", "Ближайшие игры и история событий", "M3,5 L19,5 19,20 3,20 Z M7,2 L7,8 M15,2 L15,8 M3,10 L19,10 M7,14 L9,14 M13,14 L15,14"),
            (18, "Смена ника", "История переименований игроков", "M3,6 L19,6 M14,1 L19,6 14,11 M19,16 L3,16 M8,11 L3,16 8,21"),
            (13, "Режим стримера", "Настройки приватности и игрового HUD", "M1,11 Q11,-1 21,11 Q11,23 1,11 Z M14,11 A3,3 0 1 1 8,11 A3,3 0 1 1 14,11"),
            (1, "Общие настройки", "Громкость и основные параметры", "M2,5 L20,5 M2,11 L20,11 M2,17 L20,17 M7,2 L7,8 M15,8 L15,14 M8,14 L8,20"),
        })
        {
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
            content.ColumnDefinitions.Add(new ColumnDefinition());
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Stretch.Uniform scales each icon geometry to fit the 21×21 box whatever its own
            // coordinate range, keeping its aspect ratio.
            var glyph = new Path { Data = Geometry.Parse(icon), Stroke = AppTheme.Token("Accent"), StrokeThickness = 1.5, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Width = 21, Height = 21, Stretch = Stretch.Uniform };
            content.Children.Add(new Border { Child = glyph, Background = AppTheme.Token("Active"), Width = 34, Height = 34, CornerRadius = new CornerRadius(10), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top });
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = AppTheme.Token("Text"), TextWrapping = TextWrapping.Wrap });
            text.Children.Add(new TextBlock { Text = copyText, FontSize = 12, LineHeight = 18, Foreground = AppTheme.Token("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 7, 0, 0) });
            Grid.SetColumn(text, 1);
            content.Children.Add(text);
            var arrow = new TextBlock { Text = "↗", FontSize = 16, Foreground = AppTheme.Token("Muted"), Margin = new Thickness(10, 0, 0, 0) };
            Grid.SetColumn(arrow, 2);
            content.Children.Add(arrow);
            // Stretch content alignment lets the middle text column fill the card, so the arrow in
            // the Auto column sits at the right edge.
            var card = new Button { Content = content, MinHeight = 106, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Top, Padding = new Thickness(16), Margin = new Thickness(0, 0, 12, 12), Background = AppTheme.Token("Card"), ToolTip = title };
            card.Click += (_, _) => shell.SelectPage(page);
            cards.Children.Add(card);
        }
        // Example breakpoints: width 1400 gives 4 columns, 900 gives 3, 600 gives 2, and anything
        // under 550 gives 1. With ten cards, 3 columns gives four rows with one card in the last
        // row. Columns is assigned only when it differs, which avoids resetting it on every
        // resize.
        cards.SizeChanged += (_, _) => { var columns = cards.ActualWidth >= 1380 ? 4 : cards.ActualWidth >= 870 ? 3 : cards.ActualWidth >= 550 ? 2 : 1; if (cards.Columns != columns) cards.Columns = columns; };

    }
}

public static class BrandArtwork
{
    /// <summary>
    /// The OnLoad cache option makes EndInit decode the whole image at once, so the using
    /// declaration can dispose the stream when the method returns. Freeze makes the bitmap
    /// immutable and usable from any thread.
    /// </summary>
    private static ImageSource Load(string resource)
    {
        using var stream = typeof(BrandArtwork).Assembly.GetManifestResourceStream(resource)!;
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
    /// <summary>
    /// Both properties are static and initialized once, so each resource is decoded a single time
    /// and the same frozen image is returned on every access.
    /// </summary>
    public static ImageSource Source { get; } = Load("Zenravia.Brand.Symbol");
    public static ImageSource Aurora { get; } = Load("Zenravia.Brand.Aurora");
}
