/*
 * Modal dialog asking for a profile name: each edit runs the caller's validate function on the
 * trimmed text, shows the returned message and enables accept only when it returns null.
 */
using System;
using System.Windows;

namespace ValviNor.HarvestOriginal;

public partial class ProfileNameWindow : Window
{
    /// <summary>
    /// Returns an error message for a bad name, or null when the name is acceptable.
    /// </summary>
    private readonly Func<string, string?> validate;
    public string ProfileName => NameInput.Text.Trim();

    public ProfileNameWindow(string title, string initialName, Func<string, string?> validate)
    {
        this.validate = validate;
        InitializeComponent();
        Title = Heading.Text = title;
        NameInput.Text = initialName;
        // Deferred to Loaded so focus and selection apply once the window is shown, and an invalid
        // initial name starts with accept disabled.
        Loaded += (_, _) =>
        {
            NameInput.Focus();
            NameInput.SelectAll();
            CheckName();
        };
    }

    private void Name_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Skips validation while the XAML is still loading, when the controls CheckName uses may
        // not exist yet.
        if (IsInitialized) CheckName();
    }

    private void CheckName()
    {
        var error = validate(ProfileName);
        ErrorText.Text = error ?? "";
        AcceptButton.IsEnabled = error is null;
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        CheckName();
        if (AcceptButton.IsEnabled) DialogResult = true;
    }
}
