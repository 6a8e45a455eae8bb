/*
 * Detects entities that turn in place. Observe keeps the last position and heading for each entity
 * id, and returns true while a heading change happened within the last 1000 units of now, as long
 * as the entity stayed put. Prune drops samples older than 1500.
 */
using System.Linq;
namespace ValviNor;
internal sealed class RotatingPumpkins
{
    internal const int Model = 0xC9B;
    internal static bool MainWorld(System.Numerics.Vector3? player)=>player is not null&&!OverlayRange.NearWell(player)&&!ShipZone.Contains(player)&&!CabinQuest.Contains(player)&&!TrapZone.Contains(player);
    private readonly System.Collections.Generic.Dictionary<uint, Sample> samples = new();
    internal bool Observe(uint entity, System.Numerics.Vector3 position, float heading, long now)
    {
        if(!float.IsFinite(heading)) {samples.Remove(entity); return false;}
        // A gap over 1500, or a move of 2 units or more (squared distance 4), leaves movingAt at
        // 0, so tracking starts over.
        long movingAt = 0; if(samples.TryGetValue(entity, out Sample old) && now - old.At <= 1500 && System.Numerics.Vector3.DistanceSquared(position, old.Position) < 4f)
        {movingAt = old.MovingAt; if(System.Math.Abs(System.MathF.IEEERemainder(heading - old.Heading, System.MathF.Tau)) >= 0.01f) movingAt = now;}
        samples[entity] = new(position, heading, now, movingAt);
        return movingAt is not 0 && now - movingAt <= 1000;
    }
    internal void Prune(long now)
    {
        foreach(uint id in samples.Where(p=>now - p.Value.At > 1500).Select(p=>p.Key).ToArray()) samples.Remove(id);
    }
    internal void Clear()=>samples.Clear();
    private sealed record Sample(System.Numerics.Vector3 Position, float Heading, long At, long MovingAt);
}
