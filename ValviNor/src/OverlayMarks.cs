using System.Numerics;

namespace ValviNor;

/// <summary>One badge the overlay draws: the DigitMarkers id, where it stands and how far away it is.</summary>
internal readonly record struct OverlayMark(int Badge, Vector3 Position, float Distance, bool Faded = false);

/// <summary>Which of a frame's objects get a marker, by the zone the player is in and the settings.</summary>
internal static class OverlayMarks
{
    /// <summary>
    /// In a cannibal arena: the objects with a cannibal icon whose "cannibal:model" mode is not 0 (all
    /// crates share the "cannibal:12331" entry and keep to CannibalCrateDistance unless always shown), the
    /// code digits and the saved sites. In the trap: its objects, and the other players as their skins. Elsewhere:
    /// the enabled object rules within OverlayRange, and every boss and monster. In a side world and the trap
    /// an object its quest page lists follows its mode there ("cabin:", "ship:", "cassette:", "trap:killer:" or
    /// "trap:survivor:" by the player's side): 0 hides it, 1 keeps the rule above, 2 always shows it. hidden
    /// drops an object (a dead monster, a pumpkin that stands still); faded draws it pale (a corpse already searched).
    /// Outside the arena and the trap, what TvSignalSearch.MarkerVisible allows shows while the TV is carried (heldTool).
    /// </summary>
    internal static List<OverlayMark> Select(IEnumerable<GameObject> objects, Vector3? player, Settings settings,
        Func<GameObject, bool> hidden, Func<GameObject, bool> faded, bool killer = false, int? heldTool = null)
    {
        bool arena = CannibalZone.Contains(player), trap = TrapZone.Contains(player);
        string? page = arena ? "cannibal" : trap ? (killer ? "trap:killer" : "trap:survivor") : CabinQuest.Contains(player) ? "cabin"
            : ShipZone.Contains(player) ? "ship" : OverlayRange.NearWell(player) ? "cassette" : null;
        List<OverlayMark> marks = [];
        foreach (var o in objects)
        {
            if (hidden(o) || !OverlayRange.WorldMarkerEnabled(o.Id, player, settings)) continue;
            int badge = trap && o.IsPed ? DigitMarkers.SurvivorIcon(o.Id) : o.Id;
            string? entry = arena ? (CannibalZone.IsCrate(o.Id) ? 12331 : o.Id).ToString()
                : trap && o.IsPed ? (BossModels.IsTrackedPed(o.Id) ? "killer" : "survivor") : EntryKey(o.Id);
            int mode = page is null ? 1 : settings.QuestMarkerModes.GetValueOrDefault(page + ":" + entry, 1);
            bool shown = arena ? settings.CannibalShowMarkers && (o.Id < 0 || o.Id is >= 18060 and <= 18069 || CannibalZone.Useful(o.Id) && mode != 0)
                    && (!CannibalZone.IsCrate(o.Id) || mode == 2 || o.Distance <= settings.CannibalCrateDistance)
                : mode == 2 || mode != 0 && (trap ? o.IsPed || TrapZone.Objects.ContainsKey(o.Id)
                : settings.Objects.Any(rule => rule.Id == o.Id && rule.Enabled) && OverlayRange.Visible(o, player)
                    || BossModels.IsTrackedPed(o.Id) || MonsterModels.Contains(o.Id) || TvSignalSearch.MarkerVisible(heldTool, o.Id));
            if (shown && DigitMarkers.Supports(badge)) marks.Add(new(badge, o.Position, o.Distance, faded(o)));
        }
        return marks;
    }

    /// <summary>
    /// The quest pages' entry (QuestMarkerOptions, MainWindow.Builders' trap sides) a model belongs to, by the
    /// icon DigitMarkers draws for it; null for one no page lists (the cenobite, cassette and onryo have no model here).
    /// </summary>
    static string? EntryKey(int id) => id switch
    {
        >= 18060 and <= 18069 => "digits",
        13158 => "code_lock",
        13157 or 13161 => "portals",
        12423 => "boards",
        10281 => "tv",
        2290 => "generator",
        11667 => "medkit",
        3727 or 16743 => "exit",
        10006 or 10007 => "hatch",
        _ => MonsterModels.Contains(id) ? "enemies" : null
    };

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
