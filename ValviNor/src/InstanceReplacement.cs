/*
 * Makes startup exclusive per user through a named local mutex, then shuts down earlier copies of
 * the client process that run from this program's folder in the same session. Acquire waits up to
 * 15 seconds for the mutex and then runs ClosePrevious. If that fails, it disposes the instance
 * and rethrows. Each matching process is asked to exit, by a registered window message or
 * CloseMainWindow, and is killed after three seconds. The caller keeps the mutex until Release or
 * Dispose, and ownsGate ensures it is released at most once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;

namespace ValviNor;

/// <summary>
/// Закрывает предыдущий экземпляр программы из той же папки и сессии перед запуском.
/// </summary>
internal sealed class InstanceReplacement : IDisposable
{
    /// <summary>
    /// Registered by name, so every process that registers the same string gets the same id and the
    /// running copy can recognise the request.
    /// </summary>
    internal static readonly uint ExitMessage = RegisterWindowMessage("Zenravia.Next.ExitForReplacement");
    private readonly Mutex gate;
    private bool ownsGate;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    private InstanceReplacement(Mutex gate)
    {
        this.gate = gate;
        ownsGate = true;
    }

    internal static InstanceReplacement Acquire()
    {
        string userId = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        Mutex gate = new Mutex(false, @"Local\Zenravia.Next.Startup." + userId);
        bool owns;
        // An abandoned mutex still passes ownership to the waiting thread, so that case counts as
        // acquired.
        try { owns = gate.WaitOne(TimeSpan.FromSeconds(15)); }
        catch (AbandonedMutexException) { owns = true; }
        if (!owns) { gate.Dispose(); throw new InvalidOperationException("Другой экземпляр zenravia ещё запускается. Повторите запуск через несколько секунд."); }
        InstanceReplacement replacement = new InstanceReplacement(gate);
        try { ClosePrevious(); return replacement; }
        catch { replacement.Dispose(); throw; }
    }

    private static void ClosePrevious()
    {
        using Process current = Process.GetCurrentProcess();
        foreach (Process previous in Process.GetProcessesByName("Zenravia.Next.Client"))
        {
            using (previous)
            {
                try
                {
                    // Skips this process itself, processes that have already exited, and processes
                    // in other logon sessions.
                    if (previous.Id == current.Id || previous.HasExited || previous.SessionId != current.SessionId)
                        continue;
                    string? path = previous.MainModule?.FileName;
                    // AppContext.BaseDirectory ends with a separator while GetDirectoryName does
                    // not, so the separator is trimmed before the case-insensitive comparison.
                    if (path is null || !string.Equals(Path.GetDirectoryName(path), AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (previous.MainWindowHandle != 0) PostMessage(previous.MainWindowHandle, ExitMessage, 0, 0);
                    else previous.CloseMainWindow();
                    // The polite request gets 3000 ms, then Kill gets another 3000 ms before
                    // startup is abandoned.
                    if (!previous.WaitForExit(3000))
                    {
                        previous.Kill();
                        if (!previous.WaitForExit(3000))
                            throw new InvalidOperationException("Предыдущий экземпляр zenravia не завершился.");
                    }
                }
                catch (InvalidOperationException) when (previous.HasExited) { continue; }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    // Win32Exception from reading the process or killing it is rewrapped with
                    // advice about matching privileges.
                    throw new InvalidOperationException("Не удалось закрыть предыдущую программу. Если она запущена администратором, запустите zenravia с такими же правами.", ex);
                }
            }
        }
    }

    internal void Release()
    {
        // Guards against calling ReleaseMutex twice, which throws once the thread no longer owns
        // the mutex.
        if (!ownsGate) return;
        gate.ReleaseMutex();
        ownsGate = false;
    }
    public void Dispose()
    {
        Release();
        gate.Dispose();
    }
}
