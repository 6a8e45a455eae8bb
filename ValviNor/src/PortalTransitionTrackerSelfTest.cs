using System.Linq;
using System.Numerics;

namespace ValviNor;

static class PortalTransitionTrackerSelfTest
{
	internal static void Run()
	{
		// The same portal fixture runs once per destination. The destination must come from the
		// marker the player lands on after the portal is gone.
		foreach (var (destination, marker) in new[]
		{
			("cassette", WellBoundary.Center),
			("ship", ShipZone.Center),
			("cabin", CabinQuest.Center)
		})
		{
			var position = new Vector3(5.14f, 10.26f, 2.04f);
			var tracker = new PortalTransitionTracker();
			var objects = new[] { new GameObject(13157, position, 1f, 0, false, false, false, false, false) };
			// The player stands 1 m from portal object 13157. That must report one "seen" sighting
			// but never count as entering.
			if (tracker.Observe(new GameFrame(1, objects, null, "", null, null, null, null, null, position + Vector3.UnitX), 1000) is not null)
				throw new System.Exception("World sample produced a portal transition");
			if (tracker.DrainSightings().Single().Destination != "seen")
				throw new System.Exception("Portal sighting missing");
			// Repeating the identical frame 100 ms later must not add a second sighting.
			tracker.Observe(new GameFrame(1, objects, null, "", null, null, null, null, null, position + Vector3.UnitX), 1100);
			if (tracker.DrainSightings().Any())
				throw new System.Exception("Portal sighting duplicated");
			// Between the sighting and the arrival come a frame with no player position and then a
			// frame where the portal is gone.
			tracker.Observe(new GameFrame(1, objects, null, "", null, null, null, null, null, null), 1200);
			tracker.Observe(new GameFrame(1, System.Array.Empty<GameObject>(), null, "", null, null, null, null, null, null), 1250);
			var transition = tracker.Observe(new GameFrame(1, System.Array.Empty<GameObject>(), null, "", null, null, null, null, null, marker), 1300);
			// The portal at (5.14, 10.26, 2.04) must be stored as (5.1, 10.3, 2.0). The comparison
			// is exact float equality, so rounding must produce the same floats as these literals.
			if (transition is null || transition.Destination != destination
				|| transition.X != 5.1f || transition.Y != 10.3f || transition.Z != 2f)
				throw new System.Exception("Portal destination or tenth-meter coordinates were not recorded");
			// Still standing on the marker 300 ms later must not produce a second event.
			if (tracker.Observe(new GameFrame(1, System.Array.Empty<GameObject>(), null, "", null, null, null, null, null, marker), 1600) is not null)
				throw new System.Exception("One entry produced duplicate portal transitions");
		}
		// Jumping onto a destination marker with no portal ever seen must not count as a
		// transition.
		var far = new PortalTransitionTracker();
		far.Observe(new GameFrame(1, System.Array.Empty<GameObject>(), null, "", null, null, null, null, null, Vector3.Zero), 2000);
		if (far.Observe(new GameFrame(1, System.Array.Empty<GameObject>(), null, "", null, null, null, null, null, WellBoundary.Center), 2200) is not null)
			throw new System.Exception("Transition without a nearby portal was counted");
		System.Console.WriteLine("Portal telemetry: three destinations, 0.1 m coordinates, one event per entry, no portal false positive");
	}
}
