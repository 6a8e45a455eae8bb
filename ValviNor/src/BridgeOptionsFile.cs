namespace ValviNor;

/// <summary>Writes the bridge's options.json so the worker never reads a half-written file.</summary>
internal static class BridgeOptionsFile
{
    /// <summary>
    /// Writes a side file and moves it over path. False when the move fails (the worker may hold the
    /// file open): the caller keeps the value unwritten and tries again on the next poll.
    /// </summary>
    internal static bool TryWrite(string path, string value)
    {
        string temp = path + ".tmp";
        File.WriteAllText(temp, value);
        try { File.Move(temp, path, true); return true; }
        catch (IOException) { return false; }
    }
}
