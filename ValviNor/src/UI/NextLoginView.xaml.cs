/*
 * A WPF login control that exposes the typed credentials and raises plain events for login,
 * Telegram, close, minimize and window drag, leaving the real work to its subscribers. It also
 * runs a confirmation for binding to a computer: ConfirmBindingAsync shows an overlay with the
 * computer name and returns a task that FinishBinding completes when the user confirms, cancels,
 * presses Escape, or the host calls CancelBinding. SetState adds a coloured status message on top
 * of SetBusy, which locks the inputs while an operation runs.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ValviNor.UI;

public partial class NextLoginView : UserControl
{
    /// <summary>
    /// Non-null only while the binding overlay is open, which limits the control to one
    /// confirmation at a time.
    /// </summary>
    private TaskCompletionSource<bool>? _binding;
    public event Action? LoginRequested;
    public event Action? TelegramRequested;
    public event Action? CloseRequested;
    public event Action? MinimizeRequested;
    public event Action? DragRequested;
    public string Login => LoginInput.Text.Trim();
    public string Password => PasswordInput.Password;
    public NextLoginView() => InitializeComponent();

    public Task<bool> ConfirmBindingAsync(string computerName)
    {
        if (_binding != null) throw new InvalidOperationException("Binding confirmation already open");
        // Continuations run asynchronously, so code awaiting the result does not resume inside the
        // click or key handler that completes it.
        _binding = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        ComputerName.Text = computerName;
        BindingOverlay.Visibility = Visibility.Visible;
        CancelBindingButton.Focus();
        return _binding.Task;
    }
    public void CancelBinding() => FinishBinding(false);
    private void FinishBinding(bool accepted)
    {
        // The field is cleared before the task completes, so a continuation may open a new
        // confirmation without hitting the guard; calling this with nothing open just collapses
        // the overlay.
        var binding = _binding; _binding = null;
        BindingOverlay.Visibility = Visibility.Collapsed;
        binding?.TrySetResult(accepted);
    }
    private void ConfirmBinding_Click(object sender, RoutedEventArgs e) => FinishBinding(true);
    private void CancelBinding_Click(object sender, RoutedEventArgs e) => FinishBinding(false);
    private void Binding_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        FinishBinding(false);
    }
    public void ClearPassword() => PasswordInput.Clear();
    public void FocusLogin() => LoginInput.Focus();
    public void SetBusy(bool busy)
    {
        // The chained assignment enables or disables all four inputs together.
        LoginInput.IsEnabled = PasswordInput.IsEnabled = TelegramButton.IsEnabled = LoginButton.IsEnabled = !busy;
        LoginButton.Content = busy ? "Входим…" : "Войти в Zenravia";
        // Hidden rather than Collapsed keeps the bar's layout space, so the form does not shift
        // when it appears.
        BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Hidden;
    }
    public void SetState(bool busy, string message)
    {
        SetBusy(busy);
        StatusText.Text = message;
        StatusPanel.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        // Busy maps to the success colours and idle to the error colours, so any message shown
        // with busy false looks like an error.
        StatusText.Foreground = AppTheme.Token(busy ? "Success" : "Error");
        StatusPanel.Background = AppTheme.Token(busy ? "SuccessSurface" : "ErrorSurface");
        StatusPanel.BorderBrush = AppTheme.Token(busy ? "Success" : "Error");
    }

    private void Login_Click(object sender, RoutedEventArgs e) => LoginRequested?.Invoke();
    private void Telegram_Click(object sender, RoutedEventArgs e) => TelegramRequested?.Invoke();
    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();
    private void Minimize_Click(object sender, RoutedEventArgs e) => MinimizeRequested?.Invoke();
    private void Drag_MouseDown(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) DragRequested?.Invoke(); }
    /// <summary>
    /// The hint may still be null if this fires while InitializeComponent is loading the markup.
    /// </summary>
    private void Login_Changed(object sender, TextChangedEventArgs e) { if (LoginHint != null) LoginHint.Visibility = LoginInput.Text.Length == 0 ? Visibility.Visible : Visibility.Hidden; }
    private void Password_Changed(object sender, RoutedEventArgs e) { if (PasswordHint != null) PasswordHint.Visibility = PasswordInput.Password.Length == 0 ? Visibility.Visible : Visibility.Hidden; }
    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter is ignored while busy because the login button is disabled then, so no second
        // login request is raised.
        if (e.Key == Key.Enter && LoginButton.IsEnabled) { e.Handled = true; LoginRequested?.Invoke(); }
    }
}
