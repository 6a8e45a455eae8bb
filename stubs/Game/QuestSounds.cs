// Stand-in for the game host (README, "Stand-ins in `stubs/`"): hearing the game's quest sounds. Recognising
// them needs the game's own sound samples, which this repo does not hold; this listener captures no audio and
// always answers that nothing was heard.
namespace ValviNor;

/// <summary>The quest sounds the frame loop hands on: the TV rune, the well's successful bottom and the code lock's results.</summary>
internal enum QuestSound { TvRune, WellBottom, CodeLockSuccess, CodeLockError }

internal sealed class QuestSoundListener
{
    /// <summary>The quest sounds heard since the last call: none.</summary>
    internal QuestSound[] Drain() => [];
}
