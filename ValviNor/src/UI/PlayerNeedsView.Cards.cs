using System.Windows;
using System.Windows.Controls;

namespace ValviNor.UI;

sealed partial class PlayerNeedsView
{
    static readonly string[] Tones = ["NeedsHygiene", "NeedsToilet", "NeedsSatiety", "NeedsWater", "Error"];

    /// <summary>One need: health reads 0–1000 and the others 0–100, both shown in percent; an unread value shows a dash.</summary>
    static Border Card(int index, PlayerNeeds.Value value)
    {
        double? percent = value.Raw is { } raw ? Math.Round(raw / (index == 4 ? 10 : 1)) : null;
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = PlayerNeeds.Names[index], FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = AppTheme.Token("Text") });
        panel.Children.Add(new TextBlock { Text = percent is { } shown ? $"{shown:0}%" : "—", FontSize = 26, FontWeight = FontWeights.SemiBold, Foreground = AppTheme.Token(Tones[index]), Margin = new(0, 8, 0, 8) });
        panel.Children.Add(new ProgressBar { Maximum = 100, Value = percent ?? 0, Height = 5, BorderThickness = new(0), Foreground = AppTheme.Token(Tones[index]), Background = AppTheme.Token("Line") });
        if (value.Warning is { } warning)
            panel.Children.Add(new TextBlock { Text = warning, FontSize = 11, Foreground = AppTheme.Token("Error"), TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 0) });
        return new Border { Child = panel, Padding = new(16), CornerRadius = new(12), Background = AppTheme.Token("Card"), BorderBrush = AppTheme.Token("Line"), BorderThickness = new(1), Margin = new(0, 0, 12, 12) };
    }
}
