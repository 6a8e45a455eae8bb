/*
 * Manages a desktop account session with a license server: a login call returns a ticket and
 * challenge, the device signer signs the challenge, and completion passes the returned lease to
 * Verify and keeps a bearer session token. The token is stored encrypted with DPAPI for the
 * current user, tied to the device hash, and CheckAsync reuses it to repeat the challenge-and-sign
 * cycle without credentials. Lease state is held as Stopwatch-tick deadlines plus the raw lease
 * JSON, from which module access, status, offers and remaining time are read. Data, chat and
 * screenshot requests reuse the bearer token, with per-route access checks and response size caps.
 * The signer is created once, lazily and under a lock, and is released together with the
 * HttpClient on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ValviNor;

internal sealed partial class LicenseClient : IDisposable
{
    internal const string Server = "https://license-server.example/api/desktop/v3/";
    private readonly HttpClient http;
    private readonly string publicKey;
    private readonly bool persist;
    private string? token;
    private long deadline;
    private long? licenseExpires;
    private long licenseIssued;
    private long licenseCheckedAt;
    private bool modulesAllowed;
    private long moduleDeadline;
    private bool legacyModulePolicy;
    private IDeviceSigner? hardware;
    private Task<IDeviceSigner>? hardwarePreparation;
    private bool hardwareDisposed;
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Zenravia.Next.Account.v3");
    /// <summary>
    /// Remaining seconds are the lease length on the server clock (expires minus issued) minus the
    /// local monotonic time elapsed since licenseCheckedAt. For example, expires 1000, issued 400
    /// and 100 seconds elapsed give 500 seconds, which formats as 8 minutes. Without module access
    /// the expiry is ignored.
    /// </summary>
    internal string RemainingDescription => HasModuleAccess && licenseExpires is long expires
        ? FormatRemaining(expires - licenseIssued - Stopwatch.GetElapsedTime(licenseCheckedAt).TotalSeconds) : HasModuleAccess ? "Бессрочная" : "Нет активной лицензии";
    /// <summary>
    /// Null means no expiry, and zero or less means expired. Otherwise the largest whole unit is
    /// shown, truncated: 90000 seconds is 1.04 days, so "1 д.". 30 seconds gives 0 minutes, which
    /// is raised to 1 so a live lease never shows zero.
    /// </summary>
    internal static string FormatRemaining(double? seconds)
    {
        if (seconds == null) return "Бессрочная";
        if (seconds <= 0) return "Срок истёк";
        TimeSpan span = TimeSpan.FromSeconds(seconds.Value);
        return span.TotalDays >= 1 ? $"Осталось: {(int)span.TotalDays} д." : span.TotalHours >= 1 ? $"Осталось: {(int)span.TotalHours} ч." : $"Осталось: {Math.Max(1, (int)span.TotalMinutes)} мин.";
    }
    internal string DeviceHash { get; }
    internal bool HasSavedActivation => token is not null;
    /// <summary>
    /// The deadline is a Stopwatch timestamp, so the check is immune to wall-clock changes. Its
    /// default of 0, and the 0 set by Forget, both read as invalid.
    /// </summary>
    internal bool IsValid => deadline > Stopwatch.GetTimestamp();
    /// <summary>
    /// The out variable is the module's own deadline, which hides the field of the same name only
    /// inside this expression. long.MaxValue marks a module with no end. A module missing from the
    /// map is denied even while the lease is valid.
    /// </summary>
    internal bool AllowsModule(string id) => IsValid && moduleDeadlines.TryGetValue(id, out long deadline)
        && (deadline == long.MaxValue || deadline > Stopwatch.GetTimestamp());
    /// <summary>
    /// Reparses LeasePayload on every call. Each entry of the module_configuration array must carry
    /// a string id, and the first entry with a matching id supplies the status. No payload, no
    /// array or no match all yield an empty string.
    /// </summary>
    internal string ModuleStatus(string id)
    {
        if (LeasePayload is null) return "";
        using JsonDocument doc = JsonDocument.Parse(LeasePayload!);
        if (doc.RootElement.TryGetProperty("module_configuration", out JsonElement modules) && modules.ValueKind == JsonValueKind.Array)
            foreach (JsonElement module in modules.EnumerateArray())
                if (module.GetProperty("id").GetString() == id) return module.GetProperty("status").GetString() ?? "";
        return "";
    }
    /// <summary>
    /// Returns the periods of the first matching module that has them, joined by " · ". An event
    /// period shows fixed text; any other period shows its days. Prices come in cents, so
    /// priceCents 49900 becomes 499.00 with the current culture's N2 formatting.
    /// </summary>
    internal string ModuleOffers(string id)
    {
        if (LeasePayload is null) return "";
        using JsonDocument doc = JsonDocument.Parse(LeasePayload!);
        if (!doc.RootElement.TryGetProperty("module_configuration", out JsonElement modules)) return "";
        foreach (JsonElement module in modules.EnumerateArray()) if (module.GetProperty("id").GetString() == id && module.TryGetProperty("periods", out JsonElement periods))
                return string.Join(" · ", periods.EnumerateArray().Select(item => (item.GetProperty("kind").GetString() == "event"
                    ? "До конца ивента" : item.GetProperty("days").GetInt32() + " дн.") + " — "
                    + (item.GetProperty("priceCents").GetDecimal() / 100m).ToString("N2") + " ₽"));
        return "";
    }
    /// <summary>
    /// Grants staff roles access to every module, but only while the lease is valid and the legacy
    /// policy flag is set. The or pattern applies to AccountRole alone.
    /// </summary>
    private bool LegacyStaffModule => IsValid && legacyModulePolicy && AccountRole is "support" or "admin";
    /// <summary>
    /// Each module check passes if the module's own deadline allows it or the staff fallback
    /// applies.
    /// </summary>
    internal bool HasMiningAccess => AllowsModule("mining") || LegacyStaffModule;
    internal bool HasFishingAccess => AllowsModule("fishing") || LegacyStaffModule;
    internal bool HasHarvestAccess => AllowsModule("harvest") || LegacyStaffModule;
    internal bool HasSessionAccess => AllowsModule("session") || LegacyStaffModule;
    /// <summary>
    /// Guards hardware, hardwarePreparation and hardwareDisposed, both in the async path and inside
    /// the preparation task.
    /// </summary>
    private readonly object hardwareLock = new();
    /// <summary>
    /// Checks the general module grant, which is separate from the per-module map. moduleDeadline
    /// uses the same long.MaxValue convention for no end.
    /// </summary>
    internal bool HasModuleAccess => IsValid && modulesAllowed
        && (moduleDeadline == long.MaxValue || moduleDeadline > Stopwatch.GetTimestamp());
    /// <summary>
    /// Raw lease JSON, parsed again on demand by ModuleStatus, ModuleOffers and
    /// StatisticsLicenseId.
    /// </summary>
    internal string? LeasePayload { get; private set; }
    internal string LicenseDescription { get; private set; } = "";
    /// <summary>
    /// Module ids are compared by ordinal value; the values are Stopwatch-tick deadlines or
    /// long.MaxValue.
    /// </summary>
    private Dictionary<string, long> moduleDeadlines = new(StringComparer.Ordinal);
    internal string AccountName { get; private set; } = "Мой аккаунт";
    internal string AccountRole { get; private set; } = "user";
    /// <summary>
    /// Developer builds keep their own copy under local application data. All other builds use the
    /// shared settings folder.
    /// </summary>
    private static string TokenFile => BuildProfile.IsDeveloper
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenravia", "Dev", "account-v3.bin")
        : Path.Combine(Settings.SharedFolder, "account-v3.bin");

    /// <summary>
    /// Takes ownership of http and of any supplied signer, since Dispose releases both. With no
    /// signer, one is created on first use by HardwareAsync. With persist false, the token is never
    /// written to or deleted from disk.
    /// </summary>
    internal LicenseClient(HttpClient http, string deviceHash, string publicKey, bool persist = false, IDeviceSigner? signer = null)
    {
        this.http = http;
        DeviceHash = deviceHash;
        this.publicKey = publicKey;
        this.persist = persist;
        hardware = signer;
    }

    private static string ReadPublicKey()
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ValviNor.desktop-public.pem")
                   ?? throw new InvalidOperationException("Отсутствует ключ проверки лицензии.");
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Developer builds copy the shared token file into their own location once, when theirs is
    /// missing. The saved token is accepted only if its stored device hash equals this client's. A
    /// missing or unreadable file, a decryption failure or malformed JSON leaves no token instead
    /// of throwing.
    /// </summary>
    private void LoadToken()
    {
        try
        {
            if (BuildProfile.IsDeveloper && !File.Exists(TokenFile))
            {
                string legacy = Path.Combine(Settings.SharedFolder, "account-v3.bin");
                if (File.Exists(legacy))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(TokenFile)!);
                    File.Copy(legacy, TokenFile);
                }
            }
            byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(TokenFile), Entropy, DataProtectionScope.CurrentUser);
            try
            {
                using JsonDocument document = JsonDocument.Parse(raw);
                if (document.RootElement.GetProperty("device_hash").GetString() == DeviceHash)
                    token = document.RootElement.GetProperty("session_token").GetString();
            }
            finally
            {
                // Zeroes the decrypted plaintext even when parsing fails.
                CryptographicOperations.ZeroMemory(raw);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or CryptographicException or JsonException or KeyNotFoundException)
        {
            token = null;
        }
    }

    /// <summary>
    /// Writes to a temporary file and then moves it over the target, so a failed write does not
    /// replace a good existing file. An I/O, access or protection error becomes a non-denial
    /// LicenseException. Because the token is already set in memory, the session still works for
    /// this run.
    /// </summary>
    private void SaveToken()
    {
        if (!persist) return;
        byte[] raw = JsonSerializer.SerializeToUtf8Bytes(new { device_hash = DeviceHash, session_token = token });
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TokenFile)!);
            byte[] protectedData = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
            string temporary = TokenFile + ".tmp";
            File.WriteAllBytes(temporary, protectedData);
            File.Move(temporary, TokenFile, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            throw new LicenseException("Ключ активирован, но не удалось сохранить активацию. Проверьте доступ к папке настроек и повторите ввод.", false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>
    /// Returns the existing signer if there is one. Otherwise every concurrent caller awaits the
    /// single shared preparation task, which creates the key on the thread pool. After building the
    /// key, the task checks the disposed flag again under the lock and disposes the key if the
    /// client was closed in the meantime.
    /// </summary>
    private async Task<IDeviceSigner> HardwareAsync(CancellationToken cancellation)
    {
        Task<IDeviceSigner> preparation;
        lock (hardwareLock)
        {
            ObjectDisposedException.ThrowIf(hardwareDisposed, this);
            if (hardware is not null) return hardware;
            preparation = hardwarePreparation ??= Task.Run<IDeviceSigner>(() =>
            {
                HardwareKey key = new();
                lock (hardwareLock)
                {
                    if (hardwareDisposed)
                    {
                        key.Dispose();
                        throw new ObjectDisposedException(nameof(LicenseClient));
                    }
                    hardware = key;
                    return key;
                }
            });
        }
        try
        {
            // A 12-second timeout leaves the preparation running, and the next call waits on the
            // same task.
            return await preparation.WaitAsync(TimeSpan.FromSeconds(12), cancellation).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new LicenseException("Хранилище ключей Windows не ответило вовремя. Повторите вход.", false);
        }
        catch
        {
            // Only a faulted preparation is cleared, so a later call starts a new attempt.
            // Cancellation or a timeout keeps the task for reuse.
            lock (hardwareLock) if (preparation.IsFaulted) hardwarePreparation = null;
            throw;
        }
    }

    /// <summary>
    /// First login step. Sends the credentials, device hash and the signer's public key, and
    /// returns the ticket and challenge that CompleteLoginAsync needs.
    /// </summary>
    internal async Task<LoginChallenge> LoginAsync(string login, string password, CancellationToken cancellation = default)
    {
        IDeviceSigner signer = await HardwareAsync(cancellation).ConfigureAwait(false);
        using HttpRequestMessage request = new(HttpMethod.Post, "login")
        {
            Content = JsonContent.Create(new { login, password, device_hash = DeviceHash, public_key = signer.PublicKey })
        };
        using HttpResponseMessage response = await SendAsync(request, cancellation).ConfigureAwait(false);
        using JsonDocument document = await ReadAsync(response, cancellation).ConfigureAwait(false);
        return ParseChallenge(document.RootElement);
    }

    /// <summary>
    /// Each property is required; GetProperty throws KeyNotFoundException when one is absent.
    /// </summary>
    private static LoginChallenge ParseChallenge(JsonElement row) => new(
        row.GetProperty("ticket").GetString()!,
        row.GetProperty("challenge").GetString()!,
        row.GetProperty("binding_required").GetBoolean());

    /// <summary>
    /// Same flow as LoginAsync, but it authenticates with a website session value instead of a
    /// password.
    /// </summary>
    internal async Task<LoginChallenge> TelegramLoginAsync(string websiteSession, CancellationToken cancellation = default)
    {
        IDeviceSigner signer = await HardwareAsync(cancellation).ConfigureAwait(false);
        using HttpRequestMessage request = new(HttpMethod.Post, "telegram-login")
        {
            Content = JsonContent.Create(new { website_session = websiteSession, device_hash = DeviceHash, public_key = signer.PublicKey })
        };
        using HttpResponseMessage response = await SendAsync(request, cancellation).ConfigureAwait(false);
        using JsonDocument document = await ReadAsync(response, cancellation).ConfigureAwait(false);
        return ParseChallenge(document.RootElement);
    }

    /// <summary>
    /// Signs the challenge on the thread pool with a 12-second limit. A fresh 32-byte nonce, sent
    /// as 64 lowercase hex characters, and the start timestamp go to Verify with the lease. The
    /// token is set only after Verify returns, a blank token counts as a denial, and
    /// RememberProvider runs only once the token has been saved.
    /// </summary>
    internal async Task CompleteLoginAsync(LoginChallenge challenge, bool confirm,
        CancellationToken cancellation = default)
    {
        IDeviceSigner signer = await HardwareAsync(cancellation).ConfigureAwait(false);
        string message;
        try { message = await Task.Run(() => signer.Sign(challenge.Challenge), cancellation)
            .WaitAsync(TimeSpan.FromSeconds(12), cancellation).ConfigureAwait(false); }
        catch (TimeoutException) { throw new LicenseException("Хранилище ключей Windows не ответило при подтверждении входа. Повторите попытку.", false); }
        string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        long started = Stopwatch.GetTimestamp();
        using HttpRequestMessage request = new(HttpMethod.Post, "complete")
        {
            Content = JsonContent.Create(new
            {
                ticket = challenge.Ticket,
                signature = message,
                nonce,
                confirm_binding = confirm
            })
        };
        using HttpResponseMessage response = await SendAsync(request, cancellation).ConfigureAwait(false);
        using JsonDocument document = await ReadAsync(response, cancellation).ConfigureAwait(false);
        Verify(document.RootElement.GetProperty("lease"), nonce, started);
        token = document.RootElement.GetProperty("session_token").GetString();
        if (string.IsNullOrWhiteSpace(token)) throw new LicenseException("Сервер не выдал сессию.", true);
        SaveToken();
        signer.RememberProvider();
    }

    /// <summary>
    /// Renews the lease with the saved token and no credentials: the bearer-authorized challenge is
    /// signed and completed with confirm false. A denial at any step, such as 401, 403 or 409,
    /// clears the session through Forget before rethrowing.
    /// </summary>
    internal async Task CheckAsync(CancellationToken cancellation = default)
    {
        if (token is null) throw new LicenseException("Войдите в аккаунт.", true);
        IDeviceSigner signer = await HardwareAsync(cancellation).ConfigureAwait(false);
        using HttpRequestMessage request = new(HttpMethod.Post, "challenge")
        {
            Content = JsonContent.Create(new { device_hash = DeviceHash, public_key = signer.PublicKey })
        };
        request.Headers.Authorization = new("Bearer", token);
        try
        {
            using HttpResponseMessage response = await SendAsync(request, cancellation).ConfigureAwait(false);
            using JsonDocument doc = await ReadAsync(response, cancellation).ConfigureAwait(false);
            await CompleteLoginAsync(ParseChallenge(doc.RootElement), false, cancellation).ConfigureAwait(false);
        }
        catch (LicenseException exception) when (exception.Denied)
        {
            Forget();
            throw;
        }
    }

    /// <summary>
    /// Buffers the request body with a size limit before sending. Only the response headers are
    /// awaited, so each caller reads the body under its own cap. A cancellation that the caller did
    /// not request is reported as a server timeout, while the caller's own cancellation propagates
    /// unchanged.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation,
        long maxRequestBytes = 2_000_000)
    {
        try
        {
            if (request.Content is not null) await request.Content.LoadIntoBufferAsync(maxRequestBytes, cancellation).ConfigureAwait(false);
            return await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            throw new LicenseException("Нет соединения с сервером лицензий. Проверьте интернет и повторите попытку.", false);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new LicenseException("Сервер лицензий не ответил вовремя. Повторите попытку.", false);
        }
    }

    /// <summary>
    /// Reads the whole body before checking the status, under a 12-second limit linked to the
    /// caller's token. Bodies are capped at 65,536 bytes: 63,000 buffered plus a 4,096-byte chunk
    /// is 67,096, so it throws. Statuses 401, 403 and 409 are marked as denials, which CheckAsync
    /// treats as grounds to forget the session.
    /// </summary>
    private static async Task<JsonDocument> ReadAsync(HttpResponseMessage response, CancellationToken cancellation)
    {
        string body;
        try
        {
            using CancellationTokenSource bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            bounded.CancelAfter(TimeSpan.FromSeconds(12));
            using Stream stream = await response.Content.ReadAsStreamAsync(bounded.Token).ConfigureAwait(false);
            using MemoryStream buffer = new();
            byte[] chunk = new byte[4096];
            int read;
            while ((read = await stream.ReadAsync(chunk, bounded.Token).ConfigureAwait(false)) > 0)
            {
                if (buffer.Length + read > 65_536) throw new LicenseException("Некорректный ответ сервера лицензий.", true);
                buffer.Write(chunk, 0, read);
            }
            body = Encoding.UTF8.GetString(buffer.ToArray());
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new LicenseException("Сервер лицензий не ответил вовремя.", false);
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException)
        {
            throw new LicenseException("Соединение с сервером лицензий прервано. Повторите попытку.", false);
        }
        if (!response.IsSuccessStatusCode)
        {
            string message = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => "Сессия истекла. Войдите снова.",
                HttpStatusCode.Forbidden => "Неверные данные входа или аккаунт заблокирован.",
                HttpStatusCode.Conflict => "Аккаунт привязан к другому ПК. Для переноса обратитесь в поддержку.",
                HttpStatusCode.TooManyRequests => "Слишком много попыток активации. Повторите позже.",
                HttpStatusCode.RequestEntityTooLarge => "Сервер отклонил формат запроса. Перезапустите обновлённый лаунчер.",
                _ => "Сервер лицензий временно недоступен. Повторите попытку."
            };
            throw new LicenseException(message, response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.Conflict, (int)response.StatusCode);
        }
        try { return JsonDocument.Parse(body); }
        catch (JsonException) { throw new LicenseException("Некорректный ответ сервера лицензий.", true); }
    }

    /// <summary>
    /// Clearing the deadline makes IsValid false at once. A missing file or a failed delete is
    /// ignored.
    /// </summary>
    internal void Forget()
    {
        token = null;
        deadline = 0;
        if (persist) try { File.Delete(TokenFile); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns 0 when no lease payload is held; otherwise the lease must contain license_id.
    /// </summary>
    internal long StatisticsLicenseId
    {
        get
        {
            if (LeasePayload is null) return 0;
            using JsonDocument doc = JsonDocument.Parse(LeasePayload);
            return doc.RootElement.GetProperty("license_id").GetInt64();
        }
    }

    /// <summary>
    /// These wrappers differ only in the endpoint name passed to DesktopDataRequest.
    /// </summary>
    internal async Task<JsonDocument> StatisticsRequest(string endpoint, object payload, CancellationToken cancellation)
        => await DesktopDataRequest("statistics/" + endpoint, payload, cancellation).ConfigureAwait(false);

    internal async Task<JsonDocument> PhoneBookRequest(object payload, CancellationToken cancellation)
        => await DesktopDataRequest("phone-book", payload, cancellation).ConfigureAwait(false);

    internal async Task<JsonDocument> DialogsRequest(object payload, CancellationToken cancellation)
        => await DesktopDataRequest("dialogs", payload, cancellation).ConfigureAwait(false);

    internal Task<JsonDocument> GameHistoryRequest(object payload, CancellationToken cancellation)
        => DesktopDataRequest("game-history", payload, cancellation);

    internal Task<JsonDocument> FishingRequest(object payload, CancellationToken cancellation)
        => DesktopDataRequest("fishing", payload, cancellation);

    internal Task<JsonDocument> GameSkillsRequest(object payload, CancellationToken cancellation)
        => DesktopDataRequest("game-skills", payload, cancellation);

    internal Task<JsonDocument> HarvestRequest(object payload, CancellationToken cancellation)
        => DesktopDataRequest("harvest", payload, cancellation);

    internal Task<JsonDocument> PersonalNotificationsRequest(object payload, CancellationToken cancellation)
        => DesktopDataRequest("personal-notifications", payload, cancellation);

    /// <summary>
    /// Every call needs a token. The seven named endpoints also need only a valid lease, while any
    /// other endpoint, such as a statistics route, also needs HasModuleAccess. For example, a
    /// statistics call with a valid lease but no module grant throws. The named endpoints send a
    /// serialized string body, and the rest use JsonContent.
    /// </summary>
    private async Task<JsonDocument> DesktopDataRequest(string endpoint, object payload, CancellationToken cancellation)
    {
        if (token is null || endpoint is not ("phone-book" or "dialogs" or "fishing" or "harvest" or "game-history" or "personal-notifications" or "game-skills") && !HasModuleAccess
            || endpoint is ("phone-book" or "dialogs" or "fishing" or "harvest" or "game-history" or "personal-notifications" or "game-skills") && !IsValid) throw new LicenseException("Нет доступа к модулям");
        using HttpRequestMessage request = new(HttpMethod.Post, endpoint)
        {
            Content = endpoint is "phone-book" or "dialogs" or "fishing" or "harvest" or "game-history" or "personal-notifications" or "game-skills"
                ? new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
                : JsonContent.Create(payload)
        };
        request.Headers.Authorization = new("Bearer", token);
        using HttpResponseMessage response = await SendAsync(request, cancellation).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new LicenseException($"{response.StatusCode switch { HttpStatusCode.BadRequest => "Сервер отклонил данные статистики", HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "Сервер отклонил авторизацию статистики", HttpStatusCode.Conflict => "Конфликт данных статистики или привязки персонажа", HttpStatusCode.RequestEntityTooLarge => "Пакет статистики слишком большой", HttpStatusCode.TooManyRequests => "Слишком частые запросы статистики", _ => "Сервер статистики вернул ошибку" }} (HTTP {(int)response.StatusCode})");
        using Stream stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using MemoryStream buffer = new();
        byte[] chunk = new byte[8192];
        for (int read; (read = await stream.ReadAsync(chunk, cancellation).ConfigureAwait(false)) > 0;)
        {
            // Responses over 2,000,000 bytes are rejected before they are fully buffered.
            if (buffer.Length + read > 2_000_000) throw new LicenseException("Слишком большой ответ статистики");
            buffer.Write(chunk, 0, read);
        }
        return JsonDocument.Parse(buffer.ToArray());
    }

    /// <summary>
    /// Only the listed chat routes pass. A null payload sends a GET and anything else a POST. The
    /// path is resolved two levels above the base path, so a base ending in /api/desktop/v3/ gives
    /// /api/chat/rooms. Errors carry the HTTP status and are never denials, so chat failures leave
    /// the license session in place.
    /// </summary>
    internal async Task<JsonDocument> ChatRequest(string path, object? payload, CancellationToken cancellation)
    {
        if (token is null || !IsValid) throw new LicenseException("Войдите в Zenravia повторно.", false, 401);
        if (path != "rooms" && !path.StartsWith("rooms?reactors=", StringComparison.Ordinal)
            && !path.StartsWith("rooms?members=", StringComparison.Ordinal)
            && !path.StartsWith("messages?room=", StringComparison.Ordinal)
            && path is not ("messages" or "delete" or "preferences")) throw new ArgumentException("Unknown chat route");
        using HttpRequestMessage request = new(payload is null ? HttpMethod.Get : HttpMethod.Post,
            new Uri(http.BaseAddress!, "../../chat/" + path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Sets Origin to the scheme, host and port of the base address.
        request.Headers.TryAddWithoutValidation("Origin", http.BaseAddress!.GetLeftPart(UriPartial.Authority));
        if (payload is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await SendAsync(request, cancellation,
            path == "messages" ? 12_000_000 : 2_000_000).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new LicenseException(
            response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => "Сессия чатов истекла. Войдите повторно.",
                HttpStatusCode.Forbidden => "Для этого чата нет доступа или лицензия истекла.",
                HttpStatusCode.TooManyRequests => "Слишком часто. Подождите перед повторной отправкой.",
                HttpStatusCode.InsufficientStorage => "На сервере недостаточно места для скриншота.",
                _ => "Не удалось загрузить чат. Повторите попытку."
            }, false, (int)response.StatusCode);
        using Stream stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using MemoryStream buffer = new();
        byte[] chunk = new byte[8192];
        for (int read; (read = await stream.ReadAsync(chunk, cancellation).ConfigureAwait(false)) > 0;)
        {
            if (buffer.Length + read > 2_000_000) throw new LicenseException("Слишком большой ответ чата");
            buffer.Write(chunk, 0, read);
        }
        return JsonDocument.Parse(buffer.ToArray());
    }

    /// <summary>
    /// The id must be exactly 36 characters of lowercase hex digits and hyphens. Only PNG or JPEG
    /// content is accepted, and bodies over 8 MiB are rejected.
    /// </summary>
    internal async Task<byte[]> ChatScreen(string id, CancellationToken cancellation)
    {
        if (!Regex.IsMatch(id, "^[a-f0-9-]{36}$") || token is null || !IsValid)
            throw new LicenseException("Скриншот недоступен");
        using HttpRequestMessage request = new(HttpMethod.Get, new Uri(http.BaseAddress!, "../../chat/rooms?file=" + id));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage response = await SendAsync(request, cancellation).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new LicenseException("Не удалось загрузить скриншот");
        if (response.Content.Headers.ContentType?.MediaType is not ("image/png" or "image/jpeg"))
            throw new LicenseException("Неподдерживаемое изображение");
        using Stream stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using MemoryStream buffer = new();
        byte[] chunk = new byte[8192];
        for (int read; (read = await stream.ReadAsync(chunk, cancellation).ConfigureAwait(false)) > 0;)
        {
            if (buffer.Length + read > 8 * 1024 * 1024) throw new LicenseException("Слишком большой скриншот");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Returned by the login calls and passed back unchanged into CompleteLoginAsync.
    /// </summary>
    internal sealed record LoginChallenge(string Ticket, string Challenge, bool BindingRequired);

    /// <summary>
    /// Sets the disposed flag under the lock, so a pending preparation disposes its own key and
    /// later HardwareAsync calls throw ObjectDisposedException. It releases the current signer,
    /// including one passed to the constructor, and the HttpClient.
    /// </summary>
    public void Dispose()
    {
        lock (hardwareLock)
        {
            hardwareDisposed = true;
            hardware?.Dispose();
        }
        http.Dispose();
    }
}
