/*
 * Keeps a local run log and a statistics server in sync, on a 15-second timer and once when the
 * owner form is shown. Each tick first uploads finished runs whose SHA-256 fingerprint differs
 * from the one the server last confirmed, then drains the queued portal transitions, then pages
 * history down from the server. Each step catches its own errors, and the three messages are
 * folded into one status string. Progress lives in a State object that is saved to a per-license
 * JSON file after every confirmed batch, so an interrupted sync resumes from what the server
 * already accepted.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValviNor;

// Синхронизирует локальный лог забегов с сервером статистики. Отправка повторяемая:
// сервер подтверждает принятые записи, а отпечаток SHA-256 каждой записи показывает,
// изменилась ли она после отправки.
sealed class StatisticsSync : IDisposable {
    readonly LicenseClient license;
    internal string Status { get; private set; } = "Синхронизация ещё не запущена";
    internal event Action<string>? StatusChanged;
    readonly System.Windows.Forms.Timer timer = new() { Interval = 15_000 };
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Keeps ticks from overlapping: Tick sets it before its first await and clears it in finally,
    /// so a timer tick that arrives while a sync is still awaiting returns at once.
    /// </summary>
    bool busy;
    readonly string file;
    State state = new();
    sealed class State {
        public long Cursor { get; set; }
        /// <summary>
        /// Maps a run id to the fingerprint the server confirmed or sent. A finished run counts as
        /// pending when its id is absent or its current fingerprint differs.
        /// </summary>
        public Dictionary<string, string> Uploaded { get; set; } = [];
        // Переходы через порталы ждут отправки в отдельной повторяемой очереди.
        public List<PortalTransition> PendingPortals { get; set; } = [];
    }

    internal StatisticsSync(LicenseClient license, System.Windows.Forms.Form owner) {
        this.license = license;
        // One state file per license id, so each license keeps its own confirmed set and portal
        // queue.
        file = Path.Combine(Settings.Folder, $"statistics-sync-{license.StatisticsLicenseId}.json");
        // Курсор сбрасывается: история при каждом запуске загружается с начала.
        try {
            // A missing, unreadable or corrupt file leaves the fresh State in place. The ?? covers
            // a file whose content is the JSON literal null.
            state = JsonSerializer.Deserialize<State>(File.ReadAllText(file)) ?? new();
        } catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        state.Cursor = 0;
        timer.Tick += async (_, _) => await Tick();
        owner.Shown += async (_, _) => await Tick();
        timer.Start();
    }

    /// <summary>
    /// Both the upload body and the fingerprint use this one shape. Adding or renaming a field
    /// changes every fingerprint, which marks every finished run as pending again.
    /// </summary>
    static object Payload(RunStatistics.Run r) => new { id = r.Id, game = r.Game, started = r.Started, finished = r.Finished,
        experience = r.Experience, candy = r.Candy, estimated = r.Estimated };
    /// <summary>
    /// Hashes the UTF-8 JSON of the payload into 64 uppercase hex characters, so any change to a
    /// sent field gives a different string.
    /// </summary>
    static string Fingerprint(RunStatistics.Run r) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Payload(r)))));

    async Task Tick() {
        if (busy || stop.IsCancellationRequested || !license.IsValid) { return; }
        busy = true;
        try {
            string? uploadError = null, historyError = null, portalError = null;
            try { await UploadPending(); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (OperationCanceledException e) { uploadError = e.Message; }
            catch (Exception e) when (e is LicenseException or IOException or JsonException
                or InvalidOperationException or KeyNotFoundException or UnauthorizedAccessException) { uploadError = e.Message; }
            // Once Dispose has requested cancellation, the tick stops here without touching the
            // status.
            if (stop.IsCancellationRequested) { return; }
            // Переходы отдельно от забегов: иначе сбой одного пути глушит и второй.
            try { await UploadPortalTransitions(); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (OperationCanceledException e) { portalError = e.Message; }
            catch (Exception e) when (e is LicenseException or IOException or JsonException
                or InvalidOperationException or KeyNotFoundException or UnauthorizedAccessException) { portalError = e.Message; }
            if (stop.IsCancellationRequested) { return; }
            try { await DownloadHistory(); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (OperationCanceledException e) { historyError = e.Message; }
            catch (Exception e) when (e is LicenseException or IOException or JsonException
                or InvalidOperationException or KeyNotFoundException or UnauthorizedAccessException) { historyError = e.Message; }
            if (stop.IsCancellationRequested) { return; }
            // Counted after all three steps, so runs that history just merged and marked as
            // confirmed are not included.
            var remaining = RunStatistics.Shared.History.Count(r => r.Finished is not null
                && state.Uploaded.GetValueOrDefault(r.Id) != Fingerprint(r));
            // Precedence runs history, then upload, then portals, then the pending count. For
            // example, if the upload fails and the download succeeds, only the upload error is
            // shown. A portal error is reported only when both other steps succeeded.
            SetStatus(historyError is not null
                ? uploadError is null ? $"Не удалось загрузить историю: {historyError}"
                    : $"Отправка: {uploadError} · Загрузка: {historyError}"
                : uploadError is not null ? $"История загружена; отправка не завершена: {uploadError}"
                : portalError is not null ? $"Статистика порталов ожидает отправки: {portalError}"
                : remaining == 0 ? "История синхронизирована" : $"Ожидают отправки: {remaining}");
        } finally {
            busy = false;
        }
    }

    internal void RecordPortalTransition(PortalTransition transition) {
        // A state file that sets this list to null would leave it null after deserialization.
        state.PendingPortals ??= [];
        // Duplicate ids are ignored. The file is saved at once so a queued transition survives a
        // restart before it is uploaded.
        if (state.PendingPortals.All(p => p.Id != transition.Id)) {
            state.PendingPortals.Add(transition);
            Save();
        }
    }

    async Task UploadPortalTransitions() {
        state.PendingPortals ??= [];
        while (state.PendingPortals.Count > 0) {
            // Sends batches of 100. Each round removes only the ids the server acknowledged, so
            // unacknowledged entries are sent again in the next round.
            var batch = state.PendingPortals.Take(100).ToArray();
            using var response = await license.StatisticsRequest("portals",
                new { device_hash = license.DeviceHash, events = batch.Select(p => new { id = p.Id, x = p.X, y = p.Y, z = p.Z, destination = p.Destination }).ToArray() }, stop.Token);
            var acked = response.RootElement.GetProperty("acked").EnumerateArray().Select(v => v.GetString()).ToHashSet();
            // Успех без подтверждённых айди — не успех: иначе очередь крутится вечно.
            if (acked.Count == 0) { throw new LicenseException("Сервер не подтвердил статистику порталов"); }
            state.PendingPortals.RemoveAll(p => acked.Contains(p.Id));
            Save();
        }
    }

    async Task UploadPending() {
        // До десяти кругов по двести записей.
        for (int round = 0; round < 10; round++) {
            // Only finished runs are sent, at most 200 per round. The fingerprint is taken here,
            // before the request.
            var pending = RunStatistics.Shared.History.Where(r => r.Finished is not null
                && state.Uploaded.GetValueOrDefault(r.Id) != Fingerprint(r)).Select(r => (
                    Run: r, Fingerprint: Fingerprint(r))).Take(200).ToArray();
            SetStatus(pending.Length == 0 ? "Синхронизация профиля и цели" : $"Отправка истории: {pending.Length} записей");
            var progress = PlayerProgress.Shared;
            // The request is sent even when no runs are pending, because it also carries the
            // profile and the goal.
            using var response = await license.StatisticsRequest("sync",
                new { device_hash = license.DeviceHash, runs = pending.Select(p => Payload(p.Run)).ToArray(),
                    profile = progress.UploadProfile(), goal = new { target = progress.Value.Goal, updated_at = progress.Value.GoalUpdatedAt } }, stop.Token);
            var acked = response.RootElement.GetProperty("acked").EnumerateArray().Select(v => v.GetString()).ToHashSet();
            foreach (var (run, fingerprint) in pending) {
                // Each run is stored with the fingerprint from before the await. A run edited
                // while the request was in flight therefore still differs and is sent again later.
                if (acked.Contains(run.Id)) { state.Uploaded[run.Id] = fingerprint; }
            }
            if (response.RootElement.TryGetProperty("profile", out var profile)) { progress.MergeCloud(profile); }
            Save();
            // A short batch means the backlog is empty. Ten rounds cap a tick at 2000 runs, and
            // the rest waits for the next tick.
            if (pending.Length < 200) { break; }
        }
    }

    async Task DownloadHistory() {
        SetStatus("Загрузка истории с сервера");
        for (int page = 0; page < 100; page++) {
            using var response = await license.StatisticsRequest("history",
                new { device_hash = license.DeviceHash, cursor = state.Cursor }, stop.Token);
            var root = response.RootElement;
            var incoming = new List<RunStatistics.Run>();
            foreach (var value in root.GetProperty("runs").EnumerateArray()) {
                var run = JsonSerializer.Deserialize<RunStatistics.Run>(value.GetRawText(),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
                // Если запись локально уже изменена и ещё не отправлена,
                // серверная копия не затирает её до повторной отправки.
                var local = RunStatistics.Shared.History.FirstOrDefault(r => r.Id == run.Id);
                // The server copy is taken only when no local run has this id, or when the local
                // run still matches its confirmed fingerprint.
                if (local is null || state.Uploaded.GetValueOrDefault(local.Id) == Fingerprint(local)) { incoming.Add(run); }
            }
            RunStatistics.Shared.MergeCloud(incoming);
            // Runs that came from the server are marked as confirmed, so UploadPending does not
            // send them back.
            foreach (var run in incoming) { state.Uploaded[run.Id] = Fingerprint(run); }
            if (root.TryGetProperty("profile", out var profile)) { PlayerProgress.Shared.MergeCloud(profile); }
            // The cursor is saved after each page, but the constructor resets it to 0, so each
            // start pages from the beginning again.
            state.Cursor = root.GetProperty("cursor").GetInt64();
            Save();
            if (!root.GetProperty("more").GetBoolean()) { break; }
        }
    }

    void SetStatus(string status) {
        // StatusChanged fires only when the text actually changes.
        if (Status == status) { return; }
        Status = status;
        StatusChanged?.Invoke(status);
    }
    void Save() {
        Directory.CreateDirectory(Settings.Folder);
        var tmp = file + ".tmp";
        // Writes to a temporary file first and then replaces the target, so a failed write leaves
        // the previous state file intact.
        File.WriteAllText(tmp, JsonSerializer.Serialize(state));
        File.Move(tmp, file, true);
    }
    /// <summary>
    /// Cancelling the token aborts any request in flight. Tick catches that cancellation and
    /// returns without setting a status.
    /// </summary>
    public void Dispose() { timer.Stop(); timer.Dispose(); stop.Cancel(); stop.Dispose(); }
}
