/*
 * Drives the sign-in and activation views in code and checks each result with Require, which
 * throws with its message at the first broken expectation. The binding question works as a task:
 * ConfirmBindingAsync returns a pending task, and either CancelBinding or the «Привязать» button
 * completes it; only one question may be open at a time. After the checks, three views are placed
 * in one horizontal row and handed to Layout at 1260 by 520: the sign-in view in its error state,
 * a fresh view with an open question, and the activation view after its key has ended.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ValviNor.UI;
using static ValviNor.UiCheck;

namespace ValviNor;

/// <summary>
/// --auth-ui-check: the sign-in and activation views built off-screen, with no licence server; throws on
/// the first broken rule and draws the sign-in form with an error, the computer-binding question and the
/// activation form with an ended key side by side to the PNG at <paramref name="path"/>.
/// </summary>
internal static class AuthenticationViewChecks
{
    internal static void Run(string path)
    {
        var login = new NextLoginView();
        // The spaces around the name let the next check show that Login returns trimmed text while
        // Password keeps exactly what was typed.
        login.LoginInput.Text = " Test_Player ";
        login.PasswordInput.Password = "secret";
        Require(login.LoginHint.Visibility != Visibility.Visible && login.PasswordHint.Visibility != Visibility.Visible, "Sign-in: typed fields must hide their hints");
        Require(login.Login == "Test_Player" && login.Password == "secret", "Sign-in: the login is trimmed, the password kept as typed");

        // The task stays pending until the question is answered, and it is kept so the cancel step
        // can check its result.
        var first = login.ConfirmBindingAsync("DESKTOP-CHECK");
        Require(login.BindingOverlay.Visibility == Visibility.Visible && login.ComputerName.Text == "DESKTOP-CHECK", "Binding: the question must name the computer");
        bool refused = false;
        // A second question while the first is still open must throw InvalidOperationException;
        // the discarded task is never awaited.
        try { _ = login.ConfirmBindingAsync("DESKTOP-OTHER"); }
        catch (InvalidOperationException) { refused = true; }
        Require(refused, "Binding: a second question while one is open must be refused");
        // Cancelling must complete the first task with false at once, because the next check reads
        // Result straight away with no await.
        login.CancelBinding();
        Require(first.IsCompleted && !first.Result && login.BindingOverlay.Visibility == Visibility.Collapsed, "Binding: cancel must decline and close the question");
        // A new question is allowed once the first one has closed; this one is answered through
        // the real button instead of a method.
        var second = login.ConfirmBindingAsync("DESKTOP-CHECK");
        // Single throws if no button, or more than one button, carries that caption, so a renamed
        // or duplicated button also fails the check.
        Find<Button>(login).Single(button => Equals(button.Content, "Привязать")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Require(second.IsCompleted && second.Result, "Binding: «Привязать» must accept");

        // true means a check is running: both fields and both buttons must be disabled, the busy
        // bar shown, and the status painted with the theme's Success colour.
        login.SetState(true, "Проверяем данные…");
        Require(!login.LoginInput.IsEnabled && !login.PasswordInput.IsEnabled && !login.LoginButton.IsEnabled && !login.TelegramButton.IsEnabled
            && login.BusyBar.Visibility == Visibility.Visible && ColorOf(login.StatusText.Foreground) == AppTheme.Current["Success"], "Sign-in: a running check must lock the form");
        // false with a message is the failed outcome: the form unlocks, the bar hides, and the
        // status panel shows the text in the Error colour.
        login.SetState(false, "Неверный логин или пароль");
        Require(login.LoginButton.IsEnabled && login.BusyBar.Visibility != Visibility.Visible && login.StatusPanel.Visibility == Visibility.Visible
            && ColorOf(login.StatusText.Foreground) == AppTheme.Current["Error"], "Sign-in: a failed check must unlock the form and show the error");

        var activation = new ActivationView();
        // The key is set in code, not typed, so the placeholder must react to any change of the
        // password, not only to keystrokes.
        activation.KeyInput.Password = "KEY-CHECK";
        Require(activation.KeyPlaceholder.Visibility != Visibility.Visible && activation.Key == "KEY-CHECK", "Activation: a typed key must hide the placeholder");
        activation.SetState(true, "Проверяем ключ…");
        Require(!activation.KeyInput.IsEnabled && !activation.ActivateButton.IsEnabled && activation.StatusText.Visibility == Visibility.Visible, "Activation: a running check must lock the key and the button");
        // This runs while the view is still locked from the previous step, so the check also
        // proves that ShowAccessEnded re-enables the key field and the button.
        activation.ShowAccessEnded("Срок ключа истёк.");
        Require(activation.KeyInput.IsEnabled && activation.ActivateButton.IsEnabled && activation.ActivationTitle.Text == "Действие вашего ключа закончилось"
            && activation.StatusText.Text.EndsWith("Срок ключа истёк.", StringComparison.Ordinal), "Activation: an ended key must ask for a new one with the reason");

        // A separate view is used for the picture because the first view's question has already
        // been answered; this task is discarded and left open so the overlay is drawn.
        var binding = new NextLoginView();
        _ = binding.ConfirmBindingAsync("DESKTOP-CHECK");
        var row = new StackPanel { Orientation = Orientation.Horizontal, Background = AppTheme.Token("Canvas") };
        // Two 420-pixel frames leave 420 of the row's 1260 pixels for the activation view, which
        // keeps its own size.
        foreach (var form in new FrameworkElement[] { login, binding }) row.Children.Add(new Border { Width = 420, Height = 520, Child = form });
        row.Children.Add(activation);
        Layout(row, 1260, 520, path);
    }
}
