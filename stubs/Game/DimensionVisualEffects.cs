// Stand-in for the game host (README, "Stand-ins in `stubs/`"): the game's hash of effect names, which
// StreamerAccessories compares with the keys it reads. This plain FNV-1a of the lower-case name is not
// the game's hash, so no key read from a game matches it.
namespace ValviNor;

internal static class DimensionVisualEffects
{
    internal static uint NameKey(string name)
    {
        uint hash = 2166136261;
        foreach (char c in name.ToLowerInvariant()) hash = (hash ^ c) * 16777619;
        return hash;
    }
}
