/*
 * Turns per-frame positions into portal reports. In the main world, each new portal position is
 * queued once as a "seen" sighting, and the nearest portal within 15 units is remembered with its
 * time. When the player then appears in a cassette, ship or cabin zone within 15 seconds of both,
 * Observe returns one transition to that zone.
 */
using System.Numerics;

namespace ValviNor;

/// A portal seen on the main map followed by entering a side world.
internal sealed record PortalTransition(string Id, float X, float Y, float Z, string Destination);

internal sealed class PortalTransitionTracker
{
    /// <summary>
    /// Keys are rounded to 0.1, so small jitter does not queue the same portal again; entries are
    /// never removed.
    /// </summary>
    private readonly HashSet<(float X, float Y, float Z)> seen = [];
    private readonly Queue<PortalTransition> sightings = new();

    /// <summary>
    /// Lazy: items leave the queue only as the caller enumerates.
    /// </summary>
    internal IEnumerable<PortalTransition> DrainSightings()
    {
        while (sightings.Count > 0) yield return sightings.Dequeue();
    }

    private Vector3? portalPosition;
    private long portalSeenAt, mainWorldSeenAt;

    internal PortalTransition? Observe(GameFrame frame, long now)
    {
        if (frame.PlayerPosition is not { } player) return null;
        if (RotatingPumpkins.MainWorld(player))
        {
            foreach (var o in frame.Objects.Where(o => !o.IsPed && OverlayRange.IsPortal(o.Id) &&
                     RotatingPumpkins.MainWorld(o.Position)))
            {
                var point = ((float)Math.Round(o.Position.X, 1), (float)Math.Round(o.Position.Y, 1), (float)Math.Round(o.Position.Z, 1));
                if (seen.Add(point))
                    sightings.Enqueue(new(Guid.NewGuid().ToString("N"), point.Item1, point.Item2, point.Item3, "seen"));
            }

            var portal = frame.Objects.Where(o => !o.IsPed && OverlayRange.IsPortal(o.Id) &&
                RotatingPumpkins.MainWorld(o.Position)).OrderBy(o => Vector3.DistanceSquared(player, o.Position)).FirstOrDefault();
            if (portal is not null && Vector3.DistanceSquared(player, portal.Position) <= 15f * 15f)
            {
                portalPosition = portal.Position;
                portalSeenAt = now;
            }
            else if (portalPosition is not null && now - portalSeenAt > 15000) { portalPosition = null; portalSeenAt = 0; }
            mainWorldSeenAt = now;
            return null;
        }

        var side = OverlayRange.NearWell(player) ? "cassette" : ShipZone.Contains(player) ? "ship" : CabinQuest.Contains(player) ? "cabin" : null;
        // Outside every known zone while the portal is still fresh, state is kept; e.g. portal
        // seen at 10000 and now 20000 returns null without clearing it.
        if (side is null && now - portalSeenAt <= 15000) return null;
        PortalTransition? transition = null;
        if (side is not null && mainWorldSeenAt > 0 && now - mainWorldSeenAt <= 15000 && portalPosition is { } source && now - portalSeenAt <= 15000)
            transition = new(Guid.NewGuid().ToString("N"), (float)Math.Round(source.X, 1, MidpointRounding.AwayFromZero),
                (float)Math.Round(source.Y, 1, MidpointRounding.AwayFromZero), (float)Math.Round(source.Z, 1, MidpointRounding.AwayFromZero), side);
        // Cleared after every non-main-world frame that gets here, so one crossing yields at most
        // one transition.
        mainWorldSeenAt = 0;
        portalPosition = null;
        portalSeenAt = 0;
        return transition;
    }
}
