using System.Text.Json;

namespace ValviNor;

/// <summary>
/// Exchanges the lease-only account data with the licence server: the phone book (on
/// <see cref="PhoneBook.SyncRequested"/>, which asks for the snapshot of the chosen server and search, and on
/// the timer), SMS dialogs, game history, game skills and
/// fishing. Each route uploads its store's Pending batch, marks it Uploaded once the server answered, and
/// merges the rows the server sends back. A failing route does not stop the others.
/// </summary>
internal sealed class PhoneBookSync : IDisposable
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
    private readonly LicenseClient license;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 30_000 };
    private readonly CancellationTokenSource stop = new();
    private bool busy, snapshot;

    internal PhoneBookSync(LicenseClient license)
    {
        this.license = license;
        PhoneBook.Shared.SyncRequested += RequestSnapshot;
        timer.Tick += (_, _) => Request();
        timer.Start();
        Request();
    }

    private void Request() => _ = Tick();
    private void RequestSnapshot() { snapshot = true; Request(); }

    private async Task Tick()
    {
        // busy keeps a request or timer tick from starting while an earlier pass is awaiting.
        if (busy || stop.IsCancellationRequested || !license.IsValid) return;
        busy = true;
        try
        {
            var account = license.StatisticsLicenseId;
            // The per-account stores follow the bound licence; rebinding the same id changes nothing.
            SmsDialogs.Shared.BindAccount(account);
            GameHistory.Shared.BindAccount(account);
            GameSkillsData.Shared.BindAccount(account);
            FishingStatistics.Shared.BindAccount(account);
            var book = PhoneBook.Shared;
            // Server and query are taken before the request, so the snapshot is merged for what was asked.
            var (server, query, contacts, requestedAt, asked) = (book.CurrentServer, book.SearchQuery, book.Pending(), DateTimeOffset.UtcNow, snapshot);
            snapshot = false;
            var error = await Run(account, license.PhoneBookRequest, new { device_hash = license.DeviceHash, server, query, contacts },
                reply => ApplyPhoneBook(reply, server, asked ? query : null, contacts, requestedAt));
            book.Status = error is null ? "Телефонная книга синхронизирована" : $"Телефонная книга не синхронизирована: {error}";
            await Exchange(account, license.DialogsRequest, SmsDialogs.Shared.Pending(), SmsDialogs.Shared.Uploaded, SmsDialogs.Shared.Merge);
            error = await Exchange(account, license.GameHistoryRequest, GameHistory.Shared.Pending(), GameHistory.Shared.Uploaded, GameHistory.Shared.Merge);
            GameHistory.Shared.Status = error is null ? "Новые события сохраняются автоматически, пока запущен лаунчер." : $"История не синхронизирована: {error}";
            await Exchange(account, license.GameSkillsRequest, GameSkillsData.Shared.Pending(), GameSkillsData.Shared.Uploaded, GameSkillsData.Shared.Merge);
            error = await Exchange(account, license.FishingRequest, FishingStatistics.Shared.Pending(), FishingStatistics.Shared.Uploaded, FishingStatistics.Shared.Merge);
            FishingStatistics.Shared.Status = error is null ? "Синхронизировано с БД" : $"Нет синхронизации с БД: {error}";
        }
        finally { busy = false; }
    }

    private Task<string?> Exchange<T>(long account, Func<object, CancellationToken, Task<JsonDocument>> request, T[] batch,
        Action<IEnumerable<T>> uploaded, Action<IEnumerable<T>> merge) =>
        Run(account, request, new { device_hash = license.DeviceHash, rows = batch }, reply => Apply(reply, batch, uploaded, merge));

    /// <summary>Sends one request and applies its reply; returns the error text, or null on success or shutdown.</summary>
    private async Task<string?> Run(long account, Func<object, CancellationToken, Task<JsonDocument>> request, object payload, Action<JsonElement> apply)
    {
        try
        {
            using var reply = await request(payload, stop.Token);
            // A reply that arrives after shutdown or an account switch belongs to no bound store.
            if (!stop.IsCancellationRequested && license.StatisticsLicenseId == account) apply(reply.RootElement);
            return null;
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { return null; }
        catch (Exception e) when (e is LicenseException or OperationCanceledException or IOException or JsonException
            or InvalidOperationException or KeyNotFoundException or UnauthorizedAccessException) { return e.Message; }
    }

    /// <summary>The sent batch counts as uploaded; the server's "rows" are merged (an empty list changes nothing).</summary>
    internal static void Apply<T>(JsonElement reply, T[] sent, Action<IEnumerable<T>> uploaded, Action<IEnumerable<T>> merge)
    {
        if (sent.Length > 0) uploaded(sent);
        var rows = reply.GetProperty("rows").Deserialize<T[]>(Options) ?? [];
        if (rows.Length > 0) merge(rows);
    }

    /// <summary>
    /// Renames and masks are applied first, so the contacts merge sees them. For an asked snapshot (a query)
    /// of a known server the reply replaces what the search lists; otherwise its contacts are merged.
    /// </summary>
    internal static void ApplyPhoneBook(JsonElement reply, string? server, string? query, PhoneBook.Contact[] sent, DateTimeOffset requestedAt)
    {
        var book = PhoneBook.Shared;
        if (sent.Length > 0) book.Uploaded(sent);
        GameIdentities.Merge(reply, server ?? "");
        var contacts = reply.GetProperty("contacts").Deserialize<PhoneBook.Contact[]>(Options) ?? [];
        if (server is null || query is null) book.Merge(contacts);
        else book.MergeSnapshot(server, query, contacts, requestedAt);
    }

    public void Dispose()
    {
        timer.Stop(); timer.Dispose(); stop.Cancel();
        PhoneBook.Shared.SyncRequested -= RequestSnapshot;
    }
}
