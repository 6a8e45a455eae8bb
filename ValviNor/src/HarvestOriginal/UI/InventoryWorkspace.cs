/*
 * A WPF control that shows a crop inventory snapshot for the current profile, filled either by a
 * manual read from the button or by a passive observer. On success, both paths call ShowSnapshot,
 * raise Captured with a profile id and then raise Log with a summary. The busy flag is part of the
 * observer's condition while a manual read runs, and the lifetime token, cancelled by Dispose, is
 * passed to both. LoadProfile sets which profile later captures are attributed to.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValviNor.HarvestOriginal.Services;

namespace ValviNor.HarvestOriginal.UI;

public partial class InventoryWorkspace : UserControl, IDisposable
{
    /// <summary>
    /// Defaults to 4 until Grid_SizeChanged first sets it to 1 or 2.
    /// </summary>
    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.Register(nameof(Columns), typeof(int), typeof(InventoryWorkspace), new PropertyMetadata(4));

    private readonly InventoryCaptureService capture = new InventoryCaptureService();
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    private bool busy;
    private bool passiveEnabled;
    private Task? observation;
    private string profileId = "";

    public int Columns
    {
        get => (int)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    public event Action<string, InventorySnapshot>? Captured;
    public event Action<string>? Log;

    public InventoryWorkspace()
    {
        InitializeComponent();
        // Dispatcher.InvokeAsync queues the status update onto the control's own thread, so
        // Progress can be raised from any thread.
        capture.Progress += text => Dispatcher.InvokeAsync(() =>
        {
            ReadStatus.Visibility = Visibility.Visible;
            ReadStatus.Text = text;
        });
        Loaded += delegate
        {
            if (Environment.GetCommandLineArgs().Contains("--preview"))
            {
                ReadButton.IsEnabled = false;
                ReadStatus.Text = "В предпросмотре чтение игры отключено.";
            }
        };
    }

    public void SetPassiveEnabled(bool enabled)
    {
        // The --preview argument forces passive mode off whatever is passed in.
        passiveEnabled = enabled && !Environment.GetCommandLineArgs().Contains("--preview");
        // The null check starts at most one observer, and observation is never reset. Later calls
        // only change passiveEnabled, which the condition lambda below reads together with busy
        // and the token.
        if (passiveEnabled && observation is null)
            observation = new InventoryObserver().RunAsync(() => passiveEnabled && !busy && !lifetime.IsCancellationRequested, snapshot =>
            {
                ShowSnapshot(snapshot);
                Captured?.Invoke(profileId, snapshot);
                Log?.Invoke($"Инвентарь обновлён автоматически: {snapshot.Crops.Count} культур, {snapshot.Total:N0} шт.");
            }, lifetime.Token);
    }

    private async void Read_Click(object sender, RoutedEventArgs e)
    {
        if (busy)
            return;
        // The profile id is taken before the await. If LoadProfile switches profiles mid-read, the
        // snapshot is still reported for the starting profile, but the display is refreshed only
        // if that profile is still current.
        var owner = profileId;
        busy = true;
        ReadButton.IsEnabled = false;
        ReadButton.Content = "Чтение…";
        ReadStatus.Foreground = (Brush)FindResource("MutedBrush");
        try
        {
            var snapshot = await capture.CaptureAsync(lifetime.Token);
            // A token cancelled after capture returns means Dispose ran, so the control is not
            // touched.
            if (lifetime.IsCancellationRequested)
                return;
            if (owner == profileId)
                ShowSnapshot(snapshot);
            Captured?.Invoke(owner, snapshot);
            Log?.Invoke($"Инвентарь прочитан: {snapshot.Crops.Count} культур, {snapshot.Total:N0} шт., {snapshot.Slots} ячеек на {snapshot.Pages} страницах.");
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException or HttpRequestException or WebSocketException or JsonException or OperationCanceledException or OverflowException)
        {
            ReadStatus.Text = $"Не удалось получить инвентарь: {ex.Message}";
            ReadStatus.Visibility = Visibility.Visible;
            ReadStatus.Foreground = (Brush)FindResource("ErrorBrush");
            Log?.Invoke($"Ошибка чтения инвентаря: {ex.Message}");
            // The previous items stay on screen. The EndsWith check adds the stale-snapshot suffix
            // only once across repeated failures.
            if (Items.Items.Count > 0)
                Summary.Text = Summary.Text.EndsWith(" · предыдущий снимок") ? Summary.Text : Summary.Text + " · предыдущий снимок";
            else
            {
                // With nothing shown, the failure is presented as unknown data rather than an
                // empty inventory.
                Summary.Text = "Нет подтверждённых данных";
                EmptyState.Visibility = Visibility.Visible;
                EmptyTitle.Text = "Инвентарь не получен";
                EmptyDescription.Text = "Количество урожая пока неизвестно. Это не означает, что инвентарь пуст.";
            }
        }
        finally
        {
            // The finally block runs on the early cancellation return too, so the button is always
            // restored.
            busy = false;
            ReadButton.IsEnabled = true;
            ReadButton.Content = "Получить инвентарь";
        }
    }

    /// <summary>
    /// The empty-state texts are rewritten for a successful read and shown only when Crops is
    /// empty. SuccessBrush is set while the status is collapsed, so the next Progress text appears
    /// in that colour.
    /// </summary>
    public void ShowSnapshot(InventorySnapshot snapshot)
    {
        Items.ItemsSource = snapshot.Crops;
        Summary.Text = $"{snapshot.Crops.Count} культур · {snapshot.Total:N0} шт.";
        ReadStatus.Text = "";
        ReadStatus.Visibility = Visibility.Collapsed;
        ReadStatus.Foreground = (Brush)FindResource("SuccessBrush");
        EmptyState.Visibility = snapshot.Crops.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyTitle.Text = "Урожай не найден";
        EmptyDescription.Text = "Инвентарь успешно прочитан. В его ячейках сейчас нет урожая из каталога.";
    }

    public void LoadProfile(string id, InventorySnapshot? snapshot)
    {
        profileId = id;
        if (snapshot is not null)
        {
            ShowSnapshot(snapshot);
            return;
        }
        // Clearing ItemsSource makes Items.Items.Count zero, so Invalidate and a failed read both
        // treat this profile as having no data.
        Items.ItemsSource = null;
        Summary.Text = "В этом профиле ещё нет сохранённого инвентаря.";
        ReadStatus.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Visible;
        EmptyTitle.Text = "Инвентарь ещё не прочитан";
        EmptyDescription.Text = "Откройте инвентарь в игре или нажмите «Получить инвентарь».";
    }

    public void Invalidate()
    {
        // The stale message is set only when a snapshot is on screen.
        if (Items.Items.Count > 0)
            Summary.Text = "Снимок устарел. Прочитайте инвентарь после подключения к игре.";
    }

    /// <summary>
    /// For example, a width of 1200 gives 2 columns and a width of 900 gives 1.
    /// </summary>
    private void Grid_SizeChanged(object sender, SizeChangedEventArgs e) => Columns = e.NewSize.Width >= 1080 ? 2 : 1;

    /// <summary>
    /// Dispose only cancels the shared token.
    /// </summary>
    public void Dispose() => lifetime.Cancel();
}
