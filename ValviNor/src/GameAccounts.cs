/*
 * Keeps a short-lived snapshot of the player's game identity and money, and tails the game's chat
 * log to pass each new line to several observers. GameAccounts.Observe accepts a JSON sample only
 * when it is fresh and names a known nickname and server. It fills missing fields from the
 * previous profile of the same player. Rename changes that profile's nickname and, for ten
 * seconds, maps the old name in later samples to the new one. GameChatLogReader.Poll reads at most
 * once a second, decodes only the bytes added since the last read, and gives each complete line an
 * id.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValviNor;

internal static class GameAccounts
{
    internal sealed record Profile(string Server, string Nickname, int? Level, string Cash, string Bank);

    private static Profile? current;
    private static long seen;
    private static long renameUntil;
    private static string renameServer = "", renameOld = "", renameNew = "";

    /// <summary>
    /// Expires 5000 ms after the sample's own game_identity_at time, not after Observe ran.
    /// </summary>
    internal static Profile? Current =>
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - seen < 5000 ? current : null;
    internal static string? LastKnownServer => current?.Server ?? PhoneBook.Shared.GameServer;

    internal static void Rename(string server, string oldName, string newName)
    {
        if (current is { } value && value.Server == server && value.Nickname.Equals(oldName, StringComparison.OrdinalIgnoreCase))
        {
            current = value with { Nickname = newName };
            renameServer = server;
            renameOld = oldName;
            renameNew = newName;
            // For the next 10000 ms, Observe rewrites samples that still carry the old name, so a
            // stale sample cannot undo the rename.
            renameUntil = Environment.TickCount64 + 10000;
        }
    }

    internal static void Observe(JsonElement value)
    {
        // A sample is dropped if its timestamp is missing, in the future or over 5000 ms old, or
        // if it has no nickname or server.
        if (!value.TryGetProperty("game_identity_at", out var identityAt) ||
            !identityAt.TryGetInt64(out var sampled) ||
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - sampled is < 0 or > 5000 ||
            !value.TryGetProperty("nickname", out var raw) ||
            !value.TryGetProperty("server", out var serverValue))
            return;
        var nickname = (raw.GetString() ?? "").Trim().Replace(' ', '_');
        var server = (serverValue.GetString() ?? "").ToUpperInvariant();
        if (Environment.TickCount64 < renameUntil && server == renameServer &&
            nickname.Equals(renameOld, StringComparison.OrdinalIgnoreCase))
            nickname = renameNew;
        if (!PhoneBook.KnownNickname(nickname) || !PhoneBook.Servers.Contains(server)) return;
        // Level, cash and bank are inherited only when both server and nickname match exactly.
        var inherited = current is { } previous && previous.Server == server && previous.Nickname == nickname ? previous : null;
        int? level = value.TryGetProperty("game_level", out var l) && l.TryGetInt32(out var n) && n >= 0 ? n : inherited?.Level;
        // Accepts only a JSON string of 1 to 40 digits. For example, "12345" is kept, while
        // "12,345" or a numeric token falls back to the inherited value.
        string Field(string key, string? fallback) =>
            value.TryGetProperty(key, out var field) && field.ValueKind == JsonValueKind.String &&
            Regex.IsMatch(field.GetString() ?? "", @"^\d{1,40}$")
                ? field.GetString()!
                : fallback!;
        current = new(server, nickname, level, Field("game_cash", inherited?.Cash), Field("game_bank", inherited?.Bank));
        seen = sampled;
    }
}

internal sealed class GameChatLogReader
{
    private string? file;
    /// <summary>
    /// offset is the next byte to read. nextRead is the tick count before which Poll returns at
    /// once.
    /// </summary>
    private long offset, nextRead;
    /// <summary>
    /// generation changes on each new file or truncation, and lineNumber never resets, so line ids
    /// stay distinct within a session.
    /// </summary>
    private int generation, lineNumber;
    private System.Text.Decoder decoder = System.Text.Encoding.UTF8.GetDecoder();
    private string pending = "";
    private readonly string session = Guid.NewGuid().ToString("N");

    internal void Poll(int processId)
    {
        if (Environment.TickCount64 < nextRead) return;
        nextRead = Environment.TickCount64 + 1000;
        GameInstallation.Observe(processId);
        var chat = GameInstallation.ChatLog;
        if (chat is null) return;
        ServerRestarts.RecoverChat(chat);
        try
        {
            using var log = new FileStream(chat,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // A newly seen log starts at its end, so earlier lines are not replayed. Its first
            // 4096 bytes are read only to choose the encoding.
            if (file != chat)
            {
                file = chat;
                offset = log.Length;
                pending = "";
                ++generation;
                var sample = new byte[Math.Min(4096L, log.Length)];
                log.ReadExactly(sample);
                decoder = SelectEncoding(sample).GetDecoder();
                return;
            }
            // A file shorter than the saved offset was truncated, so reading restarts at byte 0
            // with a reset decoder.
            if (log.Length < offset)
            {
                offset = 0;
                pending = "";
                ++generation;
                decoder.Reset();
            }
            log.Position = offset;
            // Reads at most 64 KiB per poll. Any remaining bytes are read on later polls.
            var bytes = new byte[(int)Math.Min(65536L, log.Length - offset)];
            var byteCount = log.Read(bytes);
            offset = log.Position;
            if (byteCount == 0) return;
            var chars = new char[System.Text.Encoding.UTF8.GetMaxCharCount(byteCount)];
            string text;
            try
            {
                text = new string(chars, 0, decoder.GetChars(bytes, 0, byteCount, chars, 0));
            }
            catch (System.Text.DecoderFallbackException)
            {
                // After strict UTF-8 fails, the reader keeps code page 1251 until the next file
                // and decodes the whole chunk again. One byte gives one char, so the buffer is
                // large enough.
                decoder = Cyrillic().GetDecoder();
                text = new string(chars, 0, decoder.GetChars(bytes, 0, byteCount, chars, 0));
            }
            // The last piece has no newline yet, so it waits in pending for the next chunk.
            var lines = (pending + text).Split('\n');
            pending = lines[^1];
            // Keeps only the last 8192 chars, so a log without newlines cannot grow pending
            // without limit.
            if (pending.Length > 8192) pending = pending[^8192..];
            foreach (var line in lines.Take(lines.Length - 1))
            {
                ++lineNumber;
                if (FishingStatistics.CollectionEnabled)
                    FishingStatistics.Shared.Observe(line.TrimEnd('\r'), $"chat:{session}:{generation}:{lineNumber}");
                PlayerNeeds.Shared.ObserveChat(line.TrimEnd('\r'));
                ServerRestarts.ObserveChat(line.TrimEnd('\r'));
                GameHistory.Shared.Observe(line.TrimEnd('\r'), $"chat:{session}:{generation}:{lineNumber}");
                PhoneBook.Shared.Observe(line.TrimEnd('\r'), processId);
                SmsDialogs.Shared.Observe(line.TrimEnd('\r'), $"chat:{session}:{generation}:{lineNumber}");
                // This check sees the line with any trailing carriage return, unlike the observers
                // above.
                if (line.Contains("конфет", StringComparison.OrdinalIgnoreCase) ||
                    line.Contains("AMAZING PASS", StringComparison.OrdinalIgnoreCase))
                    RunStatistics.Shared.Reward($"chat:{session}:{generation}:{lineNumber}",
                        line, DateTimeOffset.UtcNow);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static System.Text.Encoding Cyrillic()
    {
        // On .NET Core, code page 1251 is available only after the code-pages provider is
        // registered.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        return System.Text.Encoding.GetEncoding(1251);
    }

    private static System.Text.Encoding SelectEncoding(byte[] sample)
    {
        // Throws on invalid bytes instead of replacing them, so a sample that is not UTF-8 selects
        // 1251. An empty sample selects UTF-8.
        var strict = new System.Text.UTF8Encoding(false, true);
        try
        {
            strict.GetDecoder().GetChars(sample, 0, sample.Length, new char[sample.Length + 1], 0);
            return strict;
        }
        catch (System.Text.DecoderFallbackException) { return Cyrillic(); }
    }
}
