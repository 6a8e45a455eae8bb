using System.Windows;
using System.Windows.Controls;
using ValviNor.UI;

namespace ValviNor;

/// <summary>
/// The marker groups of the «Покинутые территории» page — zombies, people, weapons and the arena's
/// objects, as the page describes itself. The art of each is a placeholder: marker art the overlay
/// already loads, standing in until the page has markers of its own.
/// </summary>
internal static class AbandonedMarkerIcons
{
    internal static readonly (string Name, string Asset)[] Catalog =
        [("Зомби", "icon_monsters.png"), ("Люди", "marker_color_survivor.png"), ("Оружие", "marker_crate_ammo.png"), ("Объекты арены", "marker_crate_chest.png")];

    /// <summary>
    /// --abandoned-markers-preview: each group's marker at 96 px over its name, in one row, to the PNG at
    /// <paramref name="path"/>; throws when a marker's art is not embedded.
    /// </summary>
    internal static void RenderCatalog(string path)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Background = AppTheme.Token("Canvas") };
        foreach (var (name, asset) in Catalog)
        {
            var art = AccountView.LoadImage("ValviNor.assets." + asset, 192);
            UiCheck.Require(art is not null, $"Marker art {asset} is not embedded");
            row.Children.Add(new StackPanel
            {
                Width = 140, Margin = new(10),
                Children =
                {
                    new Image { Source = art, Width = 96, Height = 96 },
                    new TextBlock { Text = name, Foreground = AppTheme.Token("Text"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 8, 0, 0) }
                }
            });
        }
        UiCheck.Layout(row, Catalog.Length * 160, 150, path);
    }
}
