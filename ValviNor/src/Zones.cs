using System.Numerics;

namespace ValviNor;

// The side worlds of the Halloween event and the quarry. Every centre and radius here is a
// placeholder to be measured in the game; the self-checks only need the zones apart from each
// other and from the main world around the origin. The well world's ground lies near height 2000
// (DrowningQuest accepts a height of 1950 and more).

/// <summary>The "Потерянная кассета" world; OverlayRange.NearWell takes 200 units around the centre.</summary>
internal static class WellBoundary
{
    internal static readonly Vector3 Center = new(-1400, 1800, 2000); // placeholder
}

/// <summary>The "Корабль-призрак" world.</summary>
internal static class ShipZone
{
    internal static readonly Vector3 Center = new(2400, 2400, 2000); // placeholder
    internal static bool Contains(Vector3? player) => player is { } p && Vector3.DistanceSquared(p, Center) <= 350f * 350f;

    /// <summary>
    /// True when the player has just come into the ship from outside, so a new attempt starts.
    /// The settings hold no ship progress of their own; the caller saves them afterwards.
    /// </summary>
    internal static bool ResetForNewEntry(Settings settings, Vector3? player, Vector3? previous) => Contains(player) && !Contains(previous);
}

/// <summary>The "Хижина в лесу" world.</summary>
internal static class CabinQuest
{
    internal static readonly Vector3 Center = new(-2400, -2400, 2000); // placeholder
    internal static bool Contains(Vector3? player) => player is { } p && Vector3.DistanceSquared(p, Center) <= 300f * 300f;
}

/// <summary>The "Хэллоуинская западня" world and the objects marked there.</summary>
internal static class TrapZone
{
    internal static readonly Vector3 Center = new(0, 2600, 2000); // placeholder
    internal static bool Contains(Vector3? player) => player is { } p && Vector3.DistanceSquared(p, Center) <= 350f * 350f;

    /// <summary>
    /// Model → name. The models match DigitMarkers' trap icons; 18576, 18583 and 18588 are tracked
    /// without an icon, and their names are placeholders.
    /// </summary>
    internal static readonly Dictionary<int, string> Objects = new()
    {
        [2290] = "Генератор", [2294] = "Палета", [2295] = "Сброшенная палета", [4084] = "Крюк",
        [3727] = "Ворота выхода", [16743] = "Ворота выхода", [10006] = "Люк", [10007] = "Люк", [11667] = "Аптечка",
        [18576] = "Объект западни", [18583] = "Объект западни", [18588] = "Объект западни"
    };
}

/// <summary>The quarry where ores 7234–7237 grow (MiningTelemetry).</summary>
internal static class MiningModels
{
    static readonly Vector3 Quarry = new(-600, 900, 15); // placeholder
    internal static bool InQuarry(Vector3? player) => player is { } p && Vector3.DistanceSquared(p, Quarry) <= 150f * 150f;
}

/// <summary>Bosses: model → (name, marker icon). Every boss is a ped the overlay tracks.</summary>
internal static class BossModels
{
    internal static readonly Dictionary<int, (string Name, string Icon)> Models = new()
    {
        [2894] = ("Гостфейс", "marker_ghostface_iridescent.png") // placeholder model id
    };
    internal static bool Contains(int id) => Models.ContainsKey(id);
    internal static bool IsTrackedPed(int id) => Models.ContainsKey(id);
}
