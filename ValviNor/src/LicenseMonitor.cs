/*
 * Watches a license client on the UI thread and ends access when the license stops being valid or
 * a check is denied or fails. A WinForms timer ticks every second. Each tick reads the client's
 * validity and module access. A network check runs only when `nextCheck` has passed, which is 60 s
 * after a success or 15 s after a retryable error. `StopAccess` calls `accessEnded` at most once.
 * `Dispose` stops everything without calling it.
 */
using System.Windows.Forms;

namespace ValviNor;

internal sealed class LicenseMonitor : IDisposable
{
    private readonly LicenseClient client;
    private readonly Action<string> accessEnded;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// The first network check waits 60 s after construction, since the client was presumably just
    /// validated.
    /// </summary>
    private long nextCheck = Environment.TickCount64 + 60000;
    /// <summary>
    /// The async tick handler returns at its first await while the timer keeps firing, so this flag
    /// keeps a slow `CheckAsync` from overlapping a second one.
    /// </summary>
    private bool checking;
    private bool stopped;
    private bool disposed;
    private bool moduleAccess;
    private readonly Action? changed;

    internal LicenseMonitor(LicenseClient client, Action<string> accessEnded, Action? changed = null)
    {
        this.client = client;
        this.accessEnded = accessEnded;
        this.changed = changed;
        moduleAccess = client.HasModuleAccess;
        timer.Tick += async (_, _) => await Tick();
        timer.Start();
    }

    private async Task Tick()
    {
        if (stopped) return;
        if (!client.IsValid)
        {
            StopAccess("Не удалось вовремя подтвердить лицензию. Проверьте интернет и запустите программу снова.");
            return;
        }
        // A change in module access uses up the whole tick. The callback runs, and any due check
        // waits for the next tick one second later.
        if (moduleAccess != client.HasModuleAccess)
        {
            moduleAccess = client.HasModuleAccess;
            changed?.Invoke();
            return;
        }
        if (checking || Environment.TickCount64 < nextCheck) return;
        checking = true;
        try
        {
            await client.CheckAsync(cancellation.Token);
            nextCheck = Environment.TickCount64 + 60000;
        }
        catch (OperationCanceledException)
        {
        }
        catch (LicenseException error) when (!stopped)
        {
            // A denial ends access with the exception's message. Any other license error retries
            // sooner. A failure at tick 100000 sets the next check to 115000 instead of 160000.
            if (error.Denied) StopAccess(error.Message);
            else nextCheck = Environment.TickCount64 + 15000;
        }
        catch (Exception)
        {
            // A `LicenseException` raised after stopping skips the filtered clause and lands here,
            // where the `stopped` test keeps it silent.
            if (!stopped) StopAccess("Проверка лицензии завершилась ошибкой. Перезапустите программу.");
        }
        finally
        {
            checking = false;
        }
    }

    /// <summary>
    /// The timer is stopped and the pending check cancelled before the callback runs, so the
    /// callback can dispose this monitor safely.
    /// </summary>
    private void StopAccess(string message)
    {
        if (stopped) return;
        stopped = true;
        timer.Stop();
        cancellation.Cancel();
        accessEnded(message);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Setting `stopped` makes any tick still queued return at once and skips `accessEnded`.
        stopped = true;
        timer.Stop();
        timer.Dispose();
        cancellation.Cancel();
        cancellation.Dispose();
    }
}
