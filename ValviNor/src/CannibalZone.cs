using System.Numerics;
using System.Text.Json;

namespace ValviNor;

/// <summary>
/// The two "Людоеды" arenas. Map 2 lies near (1000, -1860, 2002), where the self-check puts it;
/// map 1's centre and both radii are placeholders to be measured in the game.
/// </summary>
internal static class CannibalZone
{
    internal static readonly Vector3 Center = new(-1000, -1860, 2002); // placeholder
    internal static readonly Vector3 Map2Center = new(1000, -1860, 2002);
    const float Radius = 400; // placeholder
    /// <summary>The arena number the game reports: 0 = none, -1 = not known (coordinates decide).</summary>
    static int area = -1;

    internal static void ObserveArea(int value) => area = value;

    /// <summary>1 or 2 for the arena the position lies in, 0 outside both or when the game reports no arena.</summary>
    internal static int Map(Vector3? player) =>
        area == 0 || player is not { } p ? 0 : Vector3.Distance(p, Center) <= Radius ? 1 : Vector3.Distance(p, Map2Center) <= Radius ? 2 : 0;

    internal static bool Contains(Vector3? player) => Map(player) != 0;

    /// <summary>The crates, each drawn with its own model and icon.</summary>
    internal static bool IsCrate(int id) => id is 2041 or 5449 or 12730 or 12478 or 12440 or 12331;

    /// <summary>The arena objects worth a marker: those with a cannibal icon.</summary>
    internal static bool Useful(int id) => id >= 0 && CannibalMarkerIcons.Assets.ContainsKey(id);
}

/// <summary>
/// The saved fuel sites of each arena, as markers: -300051 fuel, -300052 generator, -300054 the
/// motorcycle of map 2. The positions are placeholders to be measured in the game.
/// </summary>
internal static class CannibalFuelSite
{
    internal static readonly Vector3 Map1FuelPosition = new(-1030, -1880, 2002), Map1GeneratorPosition = new(-985, -1835, 2002);
    internal static readonly Vector3 Map2FuelPosition = new(990, -1872, 2002), Map2GeneratorPosition = new(1012, -1848, 2002),
        Map2MotorcyclePosition = new(1030, -1880, 2002);

    internal static IEnumerable<GameObject> Markers(Vector3? player)
    {
        (int Id, Vector3 Position)[] sites = CannibalZone.Map(player) switch
        {
            1 => [(-300051, Map1FuelPosition), (-300052, Map1GeneratorPosition)],
            2 => [(-300051, Map2FuelPosition), (-300052, Map2GeneratorPosition), (-300054, Map2MotorcyclePosition)],
            _ => []
        };
        return sites.Select(s => new GameObject(s.Id, s.Position, Vector3.Distance(player!.Value, s.Position)));
    }
}

/// <summary>
/// The code digits of a match (models 18060–18069 are the digits 0–9). A digit once seen stays
/// on the map after it streams out, until Reset at the next match.
/// </summary>
internal sealed class CannibalCode
{
    readonly List<GameObject> seen = [];

    /// <summary>The digits in the order they were first seen.</summary>
    internal string Digits => string.Concat(seen.Select(d => d.Id - 18060));

    internal void Observe(GameFrame frame)
    {
        foreach (var digit in frame.Objects.Where(o => o.Id is >= 18060 and <= 18069))
            if (!seen.Any(d => Same(d, digit))) seen.Add(digit);
    }

    /// <summary>The frame's objects plus the remembered digits it no longer holds, measured from the player.</summary>
    internal GameObject[] WithRememberedDigits(GameFrame frame) =>
        [.. frame.Objects, .. seen.Where(d => !frame.Objects.Any(o => Same(o, d)))
            .Select(d => frame.PlayerPosition is { } p ? d with { Distance = Vector3.Distance(p, d.Position) } : d)];

    internal void Reset() => seen.Clear();

    static bool Same(GameObject a, GameObject b) => a.Id == b.Id && Vector3.DistanceSquared(a.Position, b.Position) < 1;
}

/// <summary>The characters of the current match as the CEF bridge reports them.</summary>
internal static class CannibalCharacters
{
    /// <summary>Character model → the player and the role the whisper notices name ("[Шёпот] роль погиб").</summary>
    internal static IReadOnlyDictionary<int, (string Player, string Role)> Characters { get; private set; } = new Dictionary<int, (string, string)>();
    static IReadOnlyDictionary<int, string> images = new Dictionary<int, string>();

    /// <summary>
    /// Reads [{"model":…,"player":"…","role":"…","image":"path"}]; each report replaces the last. An
    /// entry without a model number or a role is skipped.
    /// </summary>
    internal static void Observe(JsonElement characters)
    {
        if (characters.ValueKind != JsonValueKind.Array) return;
        Dictionary<int, (string, string)> roster = [];
        Dictionary<int, string> portraits = [];
        foreach (var item in characters.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object || Text(item, "role") is not { Length: > 0 } role ||
                !item.TryGetProperty("model", out var model) || model.ValueKind != JsonValueKind.Number || !model.TryGetInt32(out int id)) continue;
            roster[id] = (Text(item, "player") ?? "", role);
            if (Text(item, "image") is { Length: > 0 } image) portraits[id] = image;
        }
        Characters = roster; images = portraits;
    }

    /// <summary>The portrait file of a character model, or null when none was reported or it is gone.</summary>
    internal static string? ImagePath(int model) => images.TryGetValue(model, out var path) && File.Exists(path) ? path : null;

    static string? Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
