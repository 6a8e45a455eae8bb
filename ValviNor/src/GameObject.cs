/*
 * Immutable snapshot of one game entity: id, position and distance, plus optional ped flags,
 * health and model transform; init-only properties add pose, skeleton, visibility and generations
 * that default to -1.
 */
using System.Numerics;

namespace ValviNor;

public sealed record GameObject(
    int Id,
    Vector3 Position,
    float Distance,
    uint EntityAddress = 0,
    bool IsPed = false,
    bool OnHook = false,
    bool IsCarried = false,
    bool IsInjured = false,
    bool IsLying = false,
    float? Health = null,
    Matrix4x4? ModelTransform = null)
{
    internal PedPose? PedPose { get; init; }

    internal PedSkeleton? Skeleton { get; init; }

    internal bool SolidShipBoard { get; init; }

    internal bool PedVisible { get; init; } = true;

    internal int PedGeneration { get; init; } = -1;

    internal int ObjectGeneration { get; init; } = -1;
}
