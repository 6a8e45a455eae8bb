namespace ValviNor;

/// <summary>Where the TV search and the clean-ground survey keep their diagnostics.</summary>
internal static class TvStageSurvey
{
    internal static string Folder => Path.Combine(Settings.Folder, "tv-survey");
}

/// <summary>
/// The TV delivery: the player carries the TV (model 10281), sets it down, and the game's success
/// sound (the rune) follows within 5 s. A clean-ground screen or a sound alone never counts.
/// </summary>
internal sealed class TvDeliveryTracker(bool save = true)
{
    const int Tv = 10281;
    bool carrying;
    long placedAt = -1;

    internal bool Completed { get; private set; }

    internal void Reset() { carrying = false; placedAt = -1; Completed = false; }

    internal void Observe(GameFrame frame, long now)
    {
        if (frame.HeldToolId == Tv && !frame.TvOnGround) { carrying = true; return; }
        // The carried TV is placed once it is off the hands, on the ground and within reach.
        if (carrying && frame.HeldToolId != Tv && frame.TvOnGround && frame.Objects.Any(o => o.Id == Tv && o.Distance <= 5))
        {
            carrying = false;
            placedAt = now;
        }
    }

    /// <summary>
    /// The clean-ground screen shows the signal stage (1–4) where the player stands. It is a survey
    /// sample, written under TvStageSurvey.Folder when saving, and never a delivery.
    /// </summary>
    internal void ObserveCleanGround(GameFrame frame, int stage, long now)
    {
        if (!save || frame.PlayerPosition is not { } p) return;
        try
        {
            Directory.CreateDirectory(TvStageSurvey.Folder);
            File.AppendAllText(Path.Combine(TvStageSurvey.Folder, "clean-ground.log"),
                FormattableString.Invariant($"{DateTimeOffset.Now:o} {now} stage={stage} {p.X:F1} {p.Y:F1} {p.Z:F1}\n"));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>The success sound was heard at now.</summary>
    internal void Rune(long now)
    {
        if (placedAt >= 0 && now >= placedAt && now - placedAt <= 5000) Completed = true;
    }
}
