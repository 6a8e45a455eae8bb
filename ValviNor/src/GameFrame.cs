using System.Numerics;

namespace ValviNor;

/// <summary>
/// One read of the game (GameReader.Poll). Window is 0 and Objects empty when no game is found;
/// the parameters after PlayerPosition stay at their defaults until the reader fills them.
/// Camera is the row-major view matrix the overlay projects with (EdgeMarker, TexturedCrateRenderer);
/// Inscription/InscriptionSequence, Clock and GroundHeight feed the well quest (DrowningQuest);
/// Area is the arena number for CannibalZone.ObserveArea (null when unknown); TvPosition is where a
/// TV stands on the ground; Distance is the metres the sidebar shows; CleanGroundStage is the signal stage (1–4)
/// the clean-ground screen shows, null when unread (TvSignalSearch, TvDeliveryTracker.ObserveCleanGround).
/// </summary>
internal sealed record GameFrame(
    nint Window,
    GameObject[] Objects,
    float[]? Camera,
    string Status,
    WellSymbols? WellSymbols,
    string? Inscription,
    DateTimeOffset? Clock,
    int? HeldToolId,
    float? GroundHeight,
    Vector3? PlayerPosition,
    long? InscriptionSequence = null,
    float? PlayerHeading = null,
    int? Area = null,
    Vector3? TvPosition = null,
    uint LocalPlayerAddress = 0,
    int LocalPlayerModel = 0,
    bool TvOnGround = false,
    int GameProcessId = 0,
    bool PlayerDead = false,
    bool InWell = false,
    bool InBoat = false,
    bool TextInputOpen = false,
    bool Paused = false,
    bool OnryoChasing = false,
    bool BranchSnapshotComplete = false,
    float Distance = 0,
    int GamepadOffset = 0,
    int? CleanGroundStage = null)
{
    /// <summary>Asks for a render that belongs to no game frame.</summary>
    internal const int NoFrameId = 0;
}

/// <summary>The symbol codes carved on the well.</summary>
internal sealed record WellSymbols(byte[] Codes);

/// <summary>A ped's mesh posed in world space: Vertices run parallel to Mesh.Vertices.</summary>
internal sealed record PedPose(CrateMesh Mesh, Vector3[] Vertices, float Opacity = 1, bool Ghost = false);

/// <summary>A ped's bone set; the reader stand-in reads none.</summary>
internal sealed record PedSkeleton;
