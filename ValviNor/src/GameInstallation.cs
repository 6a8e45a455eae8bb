/*
 * Locates the game client's install root, inventory skin folder and chat log for the running game
 * process. Observe is called with a process id and re-probes at most every five seconds, unless
 * the id changes. It reads the executable path, collects up to four directory levels above both
 * the manual folder and the executable's folder, and probes fixed subfolders under each. Configure
 * resets the cached paths and forces the next Observe to re-probe. FindRoot probes a single folder
 * on its own.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ValviNor;

/// <summary>
/// Корень игровых файлов: ищем amazing.exe/amazing_cef у процесса игры и вверх по его родителям,
/// включая подпапки client/game.
/// </summary>
static class GameInstallation
{
    /// <summary>
    /// Access right passed to OpenProcess, enough for QueryFullProcessImageName.
    /// </summary>
    const uint ProcessQueryLimitedInformation = 0x1000;
    /// <summary>
    /// Process id seen by the last Observe, and the TickCount64 deadline before the next probe; 0
    /// forces one.
    /// </summary>
    static int pid;
    static long nextCheck;

    internal static string? Root { get; private set; }
    /// <summary>Каталог скинов инвентаря (assets/images/inventory/items/skins).</summary>
    internal static string? SkinDirectory { get; private set; }
    internal static string? ChatLog { get; private set; }
    internal static string Status { get; private set; } = "Ожидание игры";
    /// <summary>
    /// Trimmed manual folder from settings; empty means none.
    /// </summary>
    static string manual = "";

    /// <summary>Ищет корень клиента — папку с amazing.exe или amazing_cef — в указанной папке и её типичных подпапках.</summary>
    internal static string? FindRoot(string folder)
    {
        try
        {
            // Order matters: the folder itself is tried first and the first match wins.
            foreach (var part in new[] { "", "PC", "Amazing Online/PC", "Amazing Games/Amazing Online/PC", "client", "game" })
            {
                // GetFullPath throws on malformed paths; those exceptions are caught and give
                // null.
                var candidate = Path.GetFullPath(Path.Combine(folder, part));
                if (File.Exists(Path.Combine(candidate, "amazing.exe")) || Directory.Exists(Path.Combine(candidate, "amazing_cef")))
                    return candidate;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }

        return null;
    }

    /// <summary>Ручной путь из настроек перекрывает автоопределение; его родители проверяются как запасные.</summary>
    internal static void Configure(string? folder)
    {
        // Null and whitespace both become "", so clearing an empty setting changes nothing and
        // keeps the cache.
        var value = folder?.Trim() ?? "";
        if (manual == value)
            return;

        manual = value;
        // TickCount64 is never below 0, so the next Observe re-probes even for the same process.
        nextCheck = 0;
        ChatLog = SkinDirectory = Root = null;
    }

    /// <summary>Путь настоящего исполняемого файла процесса: main-модуль суррогатного или запущенного не с
    /// диска процесса не указывает на игру, поэтому достоверность не подменяется догадкой по имени.</summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr process, uint flags, System.Text.StringBuilder path, ref int size);

    internal static string? ProcessPath(int processId)
    {
        var process = Native.OpenProcess(ProcessQueryLimitedInformation, false, processId);
        // OpenProcess returns zero when the process is gone or access is refused; the caller then
        // falls back to MainModule.
        if (process == IntPtr.Zero)
            return null;
        try
        {
            var path = new System.Text.StringBuilder(32768);
            // In/out length: it passes the buffer capacity in, and the call writes the path length
            // back.
            int size = path.Capacity;
            return QueryFullProcessImageName(process, 0, path, ref size) ? path.ToString() : null;
        }
        finally { Native.CloseHandle(process); }
    }

    /// <summary>Раз в пять секунд (и при смене процесса) ищет корень игровых файлов: ручная настройка и путь
    /// процесса (QueryFullProcessImageName, иначе Process.MainModule) вместе с их родителями. Результат пишется
    /// в game-path-status.json в папке настроек, чтобы статус был виден и без доступа к консоли клиента.</summary>
    internal static void Observe(int processId)
    {
        var now = Environment.TickCount64;
        // Example: a probe at 1000 ms sets nextCheck to 6000, so calls at 3000 ms with the same
        // pid return early and a call at 6000 ms probes again.
        if (pid == processId && now < nextCheck)
            return;
        if (pid != processId)
            ChatLog = SkinDirectory = Root = null;
        pid = processId;
        nextCheck = now + 5000;

        // A pid of 0 or less means no game is running; only the manual folder is searched.
        var source = processId <= 0 ? null : ProcessPath(processId);
        if (source == null && processId > 0)
        {
            // Any of these exceptions leaves source null, and the search then rests on the manual
            // folder alone.
            try { using var process = Process.GetProcessById(processId); source = process.MainModule?.FileName; }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or ArgumentException) { }
        }
        var roots = new List<string>();
        void AddParents(string? path)
        {
            // Adds the path and up to three ancestors, skipping duplicates ignoring case:
            // C:\G\AO\PC\bin adds itself, C:\G\AO\PC, C:\G\AO and C:\G.
            for (int step = 0; step < 4 && path != null; step++, path = Path.GetDirectoryName(path))
                if (!roots.Contains(path, StringComparer.OrdinalIgnoreCase))
                    roots.Add(path);
        }
        // The manual folder goes first, so its matches take priority over the process path.
        if (manual.Length > 0)
            AddParents(manual);
        AddParents(source == null ? null : Path.GetDirectoryName(source));
        // Cleared before probing so each pass rebuilds all three results from scratch.
        Root = SkinDirectory = ChatLog = null;
        foreach (var candidateRoot in roots)
            foreach (var part in new[] { "", "PC", "Amazing Online/PC", "Amazing Games/Amazing Online/PC", "client", "game" })
            {
                var candidate = Path.Combine(candidateRoot, part);
                if (!Directory.Exists(candidate))
                    continue;
                // Only the first match sets Root; the skin folder and chat log may come from other
                // candidates.
                if ((File.Exists(Path.Combine(candidate, "amazing.exe")) || Directory.Exists(Path.Combine(candidate, "amazing_cef"))) && Root == null)
                    Root = candidate;
                foreach (var rel in new[] { "amazing_cef/sites/main/assets/images/inventory/items/skins", "cef/sites/main/assets/images/inventory/items/skins", "resources/amazing_cef/sites/main/assets/images/inventory/items/skins" })
                    if (SkinDirectory == null && Directory.Exists(Path.Combine(candidate, rel)))
                        SkinDirectory = Path.Combine(candidate, rel);
                foreach (var rel in new[] { "amazing/chatlog.txt", "chatlog.txt", "SAMP/chatlog.txt", "logs/chatlog.txt" })
                    if (ChatLog == null && File.Exists(Path.Combine(candidate, rel)))
                        ChatLog = Path.Combine(candidate, rel);
            }
        Status = Root != null ? "Папка игры найдена" : processId > 0 ? "Не удалось определить папку игры. Укажите её в общих настройках." : "Ожидание игры";

        var report = JsonSerializer.Serialize(new { pid, executable = source, root = Root, skins = SkinDirectory, chatlog = ChatLog, status = Status });
        // The file is rewritten only when some reported value changed.
        if (lastReport == report)
            return;
        lastReport = report;
        try
        {
            Directory.CreateDirectory(Settings.Folder);
            File.WriteAllText(Path.Combine(Settings.Folder, "game-path-status.json"), report);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Starts empty, so the first Observe always writes the report.
    /// </summary>
    static string lastReport = "";
}
