/*
 * Code-behind for the activation window: it reads a key from a password box and turns the buttons,
 * the Enter key and the title bar into events (activate, close, minimize, demo) that an owner
 * handles. The owner calls SetState around its own check to lock input and show a status line, and
 * calls ShowAccessEnded when a key runs out. It calls FocusKey or ClearKey as needed. Dragging the
 * title bar is handed to the window whose handle the owner places in OwnerHandle.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace ValviNor.UI;

public partial class ActivationView
{
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    internal event Action? ActivateRequested, CloseRequested, MinimizeRequested, DemoRequested;
    private void Demo_Click(object sender, RoutedEventArgs e) => DemoRequested?.Invoke();

    /// <summary>
    /// Stays zero until the owner sets it, and while it is zero, pressing on the title bar does
    /// nothing.
    /// </summary>
    internal IntPtr OwnerHandle { get; set; }
    internal string Key => KeyInput.Password;

    public ActivationView()
    {
        InitializeComponent();
        if (BuildProfile.IsDeveloper) DevBadge.Visibility = Visibility.Visible;
        // The image is loaded with OnLoad caching and then frozen, so the stream can be disposed
        // by the using declaration when the constructor ends. A missing resource just leaves the
        // icon empty.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValviNor.assets.Halloween.png");
        if (stream is not null)
        {
            var image = new BitmapImage();
            image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit();
            image.Freeze(); BrandIcon.Source = image;
        }
    }

    internal void FocusKey() => KeyInput.Focus();
    internal void ClearKey() => KeyInput.Clear();

    internal void ShowAccessEnded(string reason)
    {
        ActivationTitle.Text = "Действие вашего ключа закончилось"; ActivationTitle.FontSize = 20;
        SetState(false, "Введите новый ключ, чтобы продолжить работу. " + reason);
    }

    /// <summary>
    /// When busy is true, the key box and the button are both disabled and the message is grey. A
    /// blank or whitespace message hides the status line instead of leaving an empty row.
    /// </summary>
    internal void SetState(bool busy, string message)
    {
        KeyInput.IsEnabled = ActivateButton.IsEnabled = !busy; ActivateButton.Content = busy ? "Проверяем…" : "Активировать";
        StatusText.Text = message; StatusText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(busy ? "#9299AD" : "#F2A3A3"));
    }

    private void Activate_Click(object sender, RoutedEventArgs e) => ActivateRequested?.Invoke();

    private void Telegram_Click(object sender, RoutedEventArgs e)
    {
        // If the shell cannot open the link, the status line shows a manual instruction instead of
        // letting the exception escape the click handler.
        try { Process.Start(new ProcessStartInfo("https://t.me/example_activation_bot?start=activation") { UseShellExecute = true }); }
        catch (Win32Exception) { SetState(false, "Откройте Telegram-бота вручную: t.me/example_activation_bot"); }
        catch (InvalidOperationException) { SetState(false, "Откройте Telegram-бота вручную: t.me/example_activation_bot"); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();
    private void Minimize_Click(object sender, RoutedEventArgs e) => MinimizeRequested?.Invoke();

    private void KeyInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // The null check guards against the event arriving before KeyPlaceholder is assigned,
        // which can happen while the markup is still loading.
        if (KeyPlaceholder is not null) KeyPlaceholder.Visibility = KeyInput.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void KeyInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Marking Enter as handled stops it from reaching other handlers, so one press raises one
        // activation request.
        if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; ActivateRequested?.Invoke(); }
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Walking up the visual parents from the clicked element lets title-bar buttons such as
        // close and minimize keep their clicks instead of starting a drag.
        if (e.OriginalSource is DependencyObject start)
            for (var source = start; source is not null; source = VisualTreeHelper.GetParent(source))
                if (source is System.Windows.Controls.Primitives.ButtonBase) return;
        if (OwnerHandle != IntPtr.Zero)
        {
            // Capture is released first so that the owner window can take over the press that
            // SendMessage passes to it.
            ReleaseCapture();
            SendMessage(OwnerHandle, 0xA1, (IntPtr)2, IntPtr.Zero);
        }
    }
}
