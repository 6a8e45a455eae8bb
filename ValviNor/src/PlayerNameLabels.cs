/*
 * Reads fixed-size blocks from another process's memory through one shared static handle, and also
 * holds a session record and a label array. ReadUInt32 builds on ReadBytes, and Stop closes the
 * handle and clears the labels and the session.
 */
using System.Numerics;
using System.Windows;

namespace ValviNor;

internal static class PlayerNameLabels
{
    internal sealed record Session(int Pid, uint Names, uint[]? Records = null, long Until = 0);
    internal sealed record Label(int Id, string Name, Vector3 Position);
    private static Session? session;
    private static Label[] labels = Array.Empty<Label>();
    private static IntPtr handle;
    private static long nextRead;
    internal static byte[]? ReadBytes(uint address, int size)
    {
        var buffer = new byte[size];
        // A partial read counts as failure, so callers get either all size bytes or null, never a
        // short buffer.
        return Native.ReadProcessMemory(handle, (nint)address, buffer, size, out var read) && read == size ? buffer : null;
    }
    internal static uint ReadUInt32(uint address)
    {
        var b = ReadBytes(address, 4);
        // Failed reads become 0, so a genuine stored zero cannot be told apart from a failed read.
        return b == null ? 0 : BitConverter.ToUInt32(b);
    }
    internal static void Stop()
    {
        if (handle != 0)
            Native.CloseHandle(handle);
        handle = 0;
        labels = Array.Empty<Label>();
        session = null;
    }
}
