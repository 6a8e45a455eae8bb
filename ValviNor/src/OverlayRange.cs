/*
 * Decides which objects and world markers the overlay shows from the player position and settings;
 * outside the main world every world marker stays enabled.
 */
using System;
using System.Numerics;

namespace ValviNor;

/// <summary>Applies the in-game radar radius to objects without overriding spatial events.</summary>
static class OverlayRange
{
    internal static bool TrackQuestAudio(Vector3? player)=>NearWell(player)||ShipZone.Contains(player)||CabinQuest.Contains(player);

    internal static bool NearWell(Vector3? player)=>player is Vector3 p&&Vector3.DistanceSquared(p,WellBoundary.Center)<=200f*200f;

    internal static bool IsPortal(int id)=>id==13157||id==13161;

    internal static bool WorldMarkerEnabled(int id,Vector3? player,Settings settings)=>
        !RotatingPumpkins.MainWorld(player)||(IsPortal(id)?settings.ShowWuhanPortals:id!=RotatingPumpkins.Model||settings.ShowPumpkinAnomalies);

    /// <summary>
    /// Portals show within 3000 and pumpkins only in the main world within distance (600 by
    /// default). Boss models show within distance. Anything else shows only while the player is
    /// within 200 of the well centre.
    /// </summary>
    internal static bool Visible(GameObject item,Vector3? player,int distance=600)=>
        IsPortal(item.Id)?item.Distance<=3000:item.Id==RotatingPumpkins.Model?RotatingPumpkins.MainWorld(player)&&item.Distance<=distance:BossModels.Contains(item.Id)?item.Distance<=distance:NearWell(player);
}
