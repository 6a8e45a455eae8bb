// The link between the starter (zenravia-next.exe) and the client it launches. One source file, built
// into the starter (net48) and into the client (net10.0-windows).
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Zenravia.Control;

internal static class Lifetime
{
    // Names the starter's process id in the client's environment.
    const string OwnerVariable = "ZENRAVIA_NEXT_OWNER";

    /// <summary>The application folder, without a trailing separator.</summary>
    internal static string Home => AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>Starts the client linked to this process. onExit runs, possibly on another thread, when it exits; so does the returned task.</summary>
    internal static Task<(Process, Task)> Launch(string exePath, Action onExit)
    {
        var start = new ProcessStartInfo(exePath) { UseShellExecute = false };
        using (var self = Process.GetCurrentProcess()) start.EnvironmentVariables[OwnerVariable] = self.Id.ToString();
        var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var process = new Process { StartInfo = start, EnableRaisingEvents = true };
        process.Exited += (_, _) => { exited.TrySetResult(true); onExit(); };
        process.Start();
        return Task.FromResult((process, (Task)exited.Task));
    }

    /// <summary>In the client: the starter that launched it, or null when it was not started by one.</summary>
    internal static Process? Connect()
    {
        if (!int.TryParse(Environment.GetEnvironmentVariable(OwnerVariable), out int id)) return null;
        try { return Process.GetProcessById(id); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>Calls onLost once, on a background thread, when the owner process is gone.</summary>
    internal static void Watch(Process owner, Action onLost) =>
        new Thread(() => { while (!owner.HasExited) Thread.Sleep(250); onLost(); }) { IsBackground = true, Name = "zenravia owner watch" }.Start();
}
