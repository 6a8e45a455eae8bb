/*
 * Shows a modal confirmation whose heading, profile label, description and confirm button text
 * come from the constructor. The caller reads ShowDialog's result and, after AllowDiscard, also
 * DiscardRequested to tell confirm, discard and plain cancel apart.
 */
using System.Windows;
using System.Windows.Controls;

namespace ValviNor.HarvestOriginal;

/// <summary>Окно подтверждения в стиле редактора: заголовок, блок профиля и текст.</summary>
public partial class ConfirmationWindow : Window
{

    /// <summary>
    /// True only after the discard button added by AllowDiscard is clicked; the dialog result is
    /// then false, just as for a cancel, so callers must check this flag.
    /// </summary>
    public bool DiscardRequested { get; private set; }

    public ConfirmationWindow(string title, string profile, string description, string action)
    {
        InitializeComponent();
        Title = Heading.Text = title;
        ProfileLabel.Text = profile;
        Description.Text = description;
        ConfirmButton.Content = action;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) =>
        DialogResult = true;

    public void AllowDiscard()
    {
        // Each call adds another button, and the cast below requires the confirm button to sit
        // directly inside a StackPanel.
        var discard = new Button { Content = "Не сохранять", Margin = new(0, 0, 10, 0) };
        discard.Click += (_, _) =>
        {
            DiscardRequested = true;
            DialogResult = false;
        };
        ((StackPanel)ConfirmButton.Parent).Children.Insert(0, discard);
    }

    public static void ShowMessage(string title, string message, Window? owner = null)
    {
        var window = new ConfirmationWindow(title, "Amazing Harvest", message, "Понятно");
        // A hidden owner is not used; the dialog is centred on screen instead.
        if (owner is not null && owner.IsVisible) window.Owner = owner;
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.ShowDialog();
    }
}
