/*
 * Tracks which nearby corpses have been searched, treating a corpse as an id plus a position
 * within 0.5 units. Observe runs per frame to hold the closest unsearched corpse within 3.5 units.
 * Confirm then records that corpse if it was seen within 1500 time units. A new window clears all
 * state.
 */
using System.Numerics;

namespace ValviNor;

sealed class CorpseSearchTracker
{
    readonly List<GameObject> searched = [];
    GameObject? nearby;
    long seenAt;
    nint window;

    /// <summary>
    /// Uses one decimal per axis and invariant culture, so the key text is the same in every
    /// locale.
    /// </summary>
    internal static string Key(GameObject item) => FormattableString.Invariant($"{item.Id}:{item.Position.X:F1}:{item.Position.Y:F1}:{item.Position.Z:F1}");

    internal void ResetAfterDeath()
    {
        searched.Clear();
        nearby = null;
        seenAt = 0;
    }

    internal static bool IsCorpse(int id) => id is 12376 or 12377 or 12510 or 12512;

    /// <summary>
    /// A squared distance under 0.25 means within 0.5 units of the fixed point, so those objects
    /// are never candidates.
    /// </summary>
    internal static bool GloballyExcluded(GameObject item) =>
        (item.Id == 12376 && Vector3.DistanceSquared(item.Position, new(1850.1f, 548.7f, 2184.4f)) < 0.25f) ||
        (item.Id == 12512 && Vector3.DistanceSquared(item.Position, new(1849.3f, 546, 2184.4f)) < 0.25f) ||
        (item.Id == 12510 && Vector3.DistanceSquared(item.Position, new(1723.6f, 558.1f, 2183.2f)) < 0.25f);

    internal void Observe(GameFrame frame, long now)
    {
        // A different window handle is handled like a fresh session, so the searched list is
        // dropped.
        if (window != frame.Window)
        {
            window = frame.Window;
            ResetAfterDeath();
        }
        // A corpse already searched is never the candidate, so a fresh one behind it is offered.
        GameObject? candidate = frame.Objects
            .Where(x => IsCorpse(x.Id) && !GloballyExcluded(x) && !Searched(x) && x.Distance <= 3.5f)
            .OrderBy(x => x.Distance)
            .FirstOrDefault();
        if (candidate is not null)
        {
            nearby = candidate;
            seenAt = now;
        }
        else nearby = null;
    }

    internal bool Confirm(long now)
    {
        GameObject? candidate = nearby;
        // If seenAt is 1000 and now is 2600, the gap of 1600 exceeds 1500 and nothing is recorded.
        // The Searched check also keeps duplicates out.
        if (candidate is null || now - seenAt > 1500 || Searched(candidate)) return false;
        searched.Add(candidate);
        return true;
    }

    /// <summary>
    /// Non-corpse ids always give false, whatever the list holds.
    /// </summary>
    internal bool Searched(GameObject item) =>
        IsCorpse(item.Id) && searched.Any(x => x.Id == item.Id &&
            Vector3.DistanceSquared(x.Position, item.Position) < 0.25f);
}
