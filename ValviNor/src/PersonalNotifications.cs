/*
 * Gathers personal notices from game-history events, incoming SMS and call events, and periodic
 * player-needs snapshots, then posts them through the license client. Each notice is deduplicated
 * by id and held in a bounded queue. A WinForms timer runs Tick every five seconds. Each run
 * resets all state if the license account changed, reloads the per-kind preferences on first load
 * and then once a minute, checks needs, and handles up to three queued notices. Observers enqueue
 * only after settings are loaded and while the account still matches the one they were loaded for.
 */
using System.Windows.Forms;

namespace ValviNor;
/// Optional Telegram delivery for the current game profile. Settings come
/// from the server.
internal sealed class PersonalNotifications : IDisposable
{
    private readonly LicenseClient license;
    private readonly CancellationTokenSource stop = new();
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 5000 };
    private readonly Dictionary<string, bool> preferences = new() { ["needs"] = false,
        ["robbery"] = false, ["pavilion"] = false, ["dialogs"] = false };
    private readonly Queue<Notice> queue = new();
    /// <summary>
    /// Holds every id enqueued for the current account and is cleared only when the account
    /// changes, so a repeated id is dropped even after its notice was sent or discarded.
    /// </summary>
    private readonly HashSet<string> queued = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys of low needs that already produced a notice, which keeps a need that stays low from
    /// notifying again.
    /// </summary>
    private readonly HashSet<string> activeNeeds = new(StringComparer.Ordinal);
    /// <summary>
    /// busy stops timer ticks from starting a second Tick while an awaited request is still
    /// pending.
    /// </summary>
    private bool busy, ready;
    private long account;
    /// <summary>
    /// Deadline in Environment.TickCount64 milliseconds for the next settings reload.
    /// </summary>
    private long refreshAt;
    private sealed record Notice(string id, string kind, string server,
        string owner, string text, string at);
    internal static PersonalNotifications? Current { get; private set; }
    internal string Status { get; private set; } = "Загрузка настроек Telegram…";
    internal bool Linked { get; private set; }
    internal bool Ready => ready;
    internal PersonalNotifications(LicenseClient license)
    {
        this.license = license;
        Current = this;
        account = license.StatisticsLicenseId;
        GameHistory.Shared.Added += Observe;
        SmsDialogs.Shared.Added += ObserveDialog;
        timer.Tick += async (_, _) => await Tick();
        timer.Start();
        // Runs the first tick at once instead of waiting five seconds; Tick catches its expected
        // failures itself.
        _ = Tick();
    }
    /// <summary>
    /// Kinds that have no preference entry read as false.
    /// </summary>
    internal bool Enabled(string kind) =>
        preferences.GetValueOrDefault(kind);
    /// <summary>
    /// Gives a 64-character hex SHA-256 of the UTF-8 text, used as a stable notice id.
    /// </summary>
    private static string Hash(string text) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(text)));
    /// Only received/incoming-call rows notify; outgoing local copies are
    /// intentionally skipped.
    private void ObserveDialog(SmsDialogs.Message message)
    {
        if (!ready || !Enabled("dialogs") || license.StatisticsLicenseId != account ||
            message.Outgoing) return;
        var expected = GameAccounts.Current;
        if (expected is null ||
            message.Server != expected.Server ||
            !message.Owner.Equals(expected.Nickname,
                StringComparison.OrdinalIgnoreCase)) return;
        // SMS rows always pass; call rows pass only when the text starts with the incoming-call
        // marker.
        if (message.Kind != "sms" && (message.Kind != "call" ||
            !message.Text.StartsWith("↙ Входящий звонок", StringComparison.Ordinal)))
            return;
        var label = message.Kind == "call" ? "Входящий звонок" : "Входящее SMS";
        var text = $"{label}\n{message.Nickname} · тел. {message.Phone}" +
            (message.Kind == "sms" ? "\n\n" + message.Text : "");
        // The id is built from server, owner and message id, so the same message raised twice is
        // rejected by queued.
        Enqueue(new(Hash($"dialogs:{message.Server}:{message.Owner}:{message.Id}"), "dialogs",
            message.Server, message.Owner, text, message.At.ToString("o")));
    }
    private void Observe(GameHistory.Entry entry)
    {
        if (!ready || !Enabled(entry.Kind) || license.StatisticsLicenseId != account ||
            entry.Kind is not ("pavilion" or "robbery")) return;
        if (entry.Kind == "robbery" && !entry.Text.StartsWith("Ваш дом был ограблен"))
            return;
        // Robbery ids group time into 300-second buckets: events at 1000 s and 1100 s both give
        // bucket 3 and share one id, while 1200 s gives 4.
        string id = entry.Kind == "robbery"
            ? Hash($"robbery:{entry.Server}:{entry.Owner}:{entry.At.ToUnixTimeSeconds() / 300}")
            : entry.Id;
        Enqueue(new(id, entry.Kind, entry.Server, entry.Owner, entry.Text, entry.At.ToString("o")));
    }
    private void Enqueue(Notice notice)
    {
        // When the queue is full, the short-circuit skips queued.Add, so the same id can still be
        // enqueued later.
        if (queue.Count >= 100 || !queued.Add(notice.id)) return;
        queue.Enqueue(notice);
    }
    private void CaptureNeeds()
    {
        var profile = GameAccounts.Current;
        if (profile is null) return;
        var values = PlayerNeeds.Shared.Snapshot();
        for (int i = 0; i < values.Length; i++)
        {
            string key = $"{profile.Server}:{profile.Nickname}:{i}";
            var value = values[i];
            // A null Raw counts as dangerous only through a warning. Hysteresis applies: 18
            // notifies, 23 stays latched, and only a value above 25 releases the key.
            bool dangerous = value.Warning is not null || value.Raw <= 20;
            if (!dangerous)
            {
                if (value.Raw > 25) activeNeeds.Remove(key);
                continue;
            }
            // Stale readings older than two minutes and a disabled "needs" kind are checked before
            // activeNeeds.Add, so neither sets the latch.
            if (value.At is null || DateTimeOffset.UtcNow - value.At.Value >
                TimeSpan.FromMinutes(2) || !Enabled("needs") || !activeNeeds.Add(key)) continue;
            // A random Guid makes each new low-need episode a distinct id; repeats are held back
            // by activeNeeds instead.
            Enqueue(new(Hash($"{key}:{Guid.NewGuid()}"), "needs", profile.Server,
                profile.Nickname, PlayerNeeds.Warnings[i] +
                (value.Raw is null ? "" : $" · {value.Raw:0}{(i == 4 ? " HP" : "%")}"),
                DateTimeOffset.UtcNow.ToString("o")));
        }
    }
    private void Apply(System.Text.Json.JsonElement data)
    {
        // A missing "linked" property throws KeyNotFoundException. Tick catches it, while Set lets
        // it reach its caller.
        Linked = data.GetProperty("linked").GetBoolean();
        foreach (var key in preferences.Keys.ToArray())
            preferences[key] = data.TryGetProperty(key, out var item) &&
                item.ValueKind == System.Text.Json.JsonValueKind.True;
        ready = true;
        Status = Linked
            ? "Личные уведомления в Telegram"
            : "Привяжите Telegram в настройках аккаунта";
    }
    internal async Task Set(string kind, bool enabled)
    {
        if (!ready || license.StatisticsLicenseId != account || !preferences.ContainsKey(kind))
            throw new InvalidOperationException("Настройки Telegram ещё не загружены");
        // The reply is ignored if the account changed during the await, so stale settings are
        // never applied.
        long requestedAccount = account;
        using var reply = await license.PersonalNotificationsRequest(new
        { action = "set", kind, enabled }, stop.Token);
        if (stop.IsCancellationRequested || license.StatisticsLicenseId != requestedAccount)
            return;
        Apply(reply.RootElement);
        // Clearing the latches lets needs that are still low notify again after the kind is
        // re-enabled.
        if (!enabled && kind == "needs") activeNeeds.Clear();
    }
    private async Task Tick()
    {
        if (busy || stop.IsCancellationRequested || !license.IsValid) return;
        busy = true;
        try
        {
            // On an account change, all queued notices and preferences from the previous account
            // are dropped before anything is sent.
            if (account != license.StatisticsLicenseId)
            {
                account = license.StatisticsLicenseId;
                ready = false;
                queue.Clear();
                queued.Clear();
                activeNeeds.Clear();
                foreach (var key in preferences.Keys.ToArray()) preferences[key] = false;
            }
            long requestedAccount = account;
            if (!ready || Environment.TickCount64 >= refreshAt)
            {
                using var settings = await license.PersonalNotificationsRequest(
                    new { action = "get" }, stop.Token);
                if (stop.IsCancellationRequested || license.StatisticsLicenseId != requestedAccount)
                    return;
                Apply(settings.RootElement);
                refreshAt = Environment.TickCount64 + 60_000;
            }
            CaptureNeeds();
            // The head is dequeued only after its request returns, so a failing send leaves it at
            // the front for the next tick. Dropped notices also count toward the three.
            for (int sent = 0; sent < 3 && queue.TryPeek(out var first); sent++)
            {
                if (stop.IsCancellationRequested || license.StatisticsLicenseId != requestedAccount)
                    return;
                // Notices older than nine minutes, or whose kind has since been disabled, are
                // discarded without being sent.
                if (DateTimeOffset.UtcNow - DateTimeOffset.Parse(first.at) >
                    TimeSpan.FromMinutes(9) || !Enabled(first.kind))
                {
                    queue.Dequeue();
                    continue;
                }
                using var response = await license.PersonalNotificationsRequest(new
                {
                    action = "notify",
                    notification = first
                }, stop.Token);
                queue.Dequeue();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is LicenseException or IOException or
            System.Text.Json.JsonException or InvalidOperationException or
            KeyNotFoundException)
        {
            // ready stays set, so queued notices are kept; the next successful Apply restores
            // Status.
            Status = "Telegram временно недоступен. Повторим автоматически.";
        }
        finally { busy = false; }
    }
    public void Dispose()
    {
        // Cancelling aborts in-flight requests, and the cancellation is swallowed inside Tick.
        timer.Stop(); timer.Dispose(); stop.Cancel();
        GameHistory.Shared.Added -= Observe;
        SmsDialogs.Shared.Added -= ObserveDialog;
        queue.Clear();
        // Current is cleared only if a newer instance has not already replaced it.
        if (Current == this) Current = null;
    }
}
