using System.Numerics;

namespace ValviNor;

/// <summary>One badge the overlay draws: the DigitMarkers id, where it stands and how far away it is.</summary>
internal readonly record struct OverlayMark(int Badge, Vector3 Position, float Distance, bool Faded = false);

/// <summary>Which of a frame's objects get a marker, by the zone the player is in and the settings.</summary>
internal static class OverlayMarks
{
    /// <summary>
    /// In a cannibal arena: the objects with a cannibal icon whose "cannibal:model" mode is not 0 (all
    /// crates share the "cannibal:12331" entry and keep to CannibalCrateDistance unless always shown) and
    /// the saved sites. In the trap: its objects, and the other players as their skins. Elsewhere: the
    /// enabled object rules within OverlayRange, and every boss and monster. hidden drops an object
    /// (a dead monster, a pumpkin that stands still); faded draws it pale (a corpse already searched).
    /// </summary>
    internal static List<OverlayMark> Select(IEnumerable<GameObject> objects, Vector3? player, Settings settings,
        Func<GameObject, bool> hidden, Func<GameObject, bool> faded)
    {
        bool arena = CannibalZone.Contains(player), trap = TrapZone.Contains(player);
        List<OverlayMark> marks = [];
        foreach (var o in objects)
        {
            if (hidden(o) || !OverlayRange.WorldMarkerEnabled(o.Id, player, settings)) continue;
            int badge = trap && o.IsPed ? DigitMarkers.SurvivorIcon(o.Id) : o.Id;
            int mode = settings.QuestMarkerModes.GetValueOrDefault("cannibal:" + (CannibalZone.IsCrate(o.Id) ? 12331 : o.Id), 1);
            bool shown = arena ? settings.CannibalShowMarkers && (o.Id < 0 || CannibalZone.Useful(o.Id) && mode != 0)
                    && (!CannibalZone.IsCrate(o.Id) || mode == 2 || o.Distance <= settings.CannibalCrateDistance)
                : trap ? o.IsPed || TrapZone.Objects.ContainsKey(o.Id)
                : settings.Objects.Any(rule => rule.Id == o.Id && rule.Enabled) && OverlayRange.Visible(o, player)
                    || BossModels.IsTrackedPed(o.Id) || MonsterModels.Contains(o.Id);
            if (shown && DigitMarkers.Supports(badge)) marks.Add(new(badge, o.Position, o.Distance, faded(o)));
        }
        return marks;
    }

    /// <summary>
    /// Where a world point falls in a client area of width × height through the camera (the row-major
    /// view TexturedCrateRenderer draws with: x/z and y/z from 0 to 1 span the area); null behind the
    /// near plane, off the area, or for a camera under 16 values.
    /// </summary>
    internal static System.Drawing.PointF? Project(Vector3 p, float[] m, int width, int height)
    {
        if (m.Length < 16) return null;
        float z = p.X * m[2] + p.Y * m[6] + p.Z * m[10] + m[14];
        if (!(z >= .1f)) return null;
        float x = (p.X * m[0] + p.Y * m[4] + p.Z * m[8] + m[12]) / z * width, y = (p.X * m[1] + p.Y * m[5] + p.Z * m[9] + m[13]) / z * height;
        return x >= 0 && x <= width && y >= 0 && y <= height ? new(x, y) : null;
    }
}
