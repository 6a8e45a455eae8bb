global using Native = ValviNor.Interop.Native;
using System.Runtime.InteropServices;

namespace ValviNor.Interop;

/// <summary>The Win32 calls the client makes (user32 and kernel32).</summary>
internal static class Native
{
    internal struct Point { public int X, Y; }

    internal struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] internal static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] internal static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] internal static extern bool IsIconic(nint window);
    /// <summary>Presses (flags 0) or releases (flags 2, KEYEVENTF_KEYUP) a virtual key in the foreground window.</summary>
    [DllImport("user32.dll")] internal static extern void keybd_event(byte key, byte scan, uint flags, nint extra);
    [DllImport("user32.dll")] internal static extern bool GetClientRect(nint window, out Rect rect);
    [DllImport("user32.dll")] internal static extern bool ClientToScreen(nint window, ref Point point);
    [DllImport("user32.dll")] internal static extern int GetWindowThreadProcessId(nint window, out int processId);
    [DllImport("user32.dll", SetLastError = true)] internal static extern bool RegisterHotKey(nint window, int id, int modifiers, int key);
    [DllImport("user32.dll")] internal static extern bool UnregisterHotKey(nint window, int id);
    [DllImport("kernel32.dll", SetLastError = true)] internal static extern nint OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll")] internal static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool ReadProcessMemory(nint process, nint address, byte[] buffer, nint size, out nint read);
}
