using System.Numerics;

namespace ValviNor;

/// Taps Space while the player waits next to a portal and follows each tap
/// with short Enter presses. A sudden jump in the player's position pauses
/// the presses for a moment.
internal sealed class PortalAutoInteract(Action<bool> send, Action<bool>? confirm = null)
{
    private bool held;
    private bool enterHeld;
    private long nextEnter, releaseEnter;
    private long releaseAt, nextPress, pauseUntil;
    private Vector3? previousPosition;

    internal void Tick(GameFrame? frame, bool active, long now)
    {
        if (frame is { PlayerPosition: { } p })
        {
            // 625 is 25 squared, so a move of more than 25 units between frames counts as a jump.
            if (previousPosition is { } old && Vector3.DistanceSquared(old, p) > 625f)
                // A material position discontinuity is not normal walking. Space
                // may be the key press that had just fired that portal.
                pauseUntil = now + 2000;
            previousPosition = p;
        }
        var ready = active && now >= pauseUntil && frame?.PlayerPosition is {} player &&
                    frame.Objects.Any(o => !o.IsPed && OverlayRange.IsPortal(o.Id) && Vector3.DistanceSquared(player, o.Position) <= 3.0625f);
        // Releases come before the readiness check, so a key is never left held once readiness
        // drops.
        if (held && (!ready || now >= releaseAt)) { send(false); held = false; }
        if (enterHeld && (!ready || now >= releaseEnter)) { confirm?.Invoke(false); enterHeld = false; }
        // Clearing the schedule makes the next ready frame press Space at once.
        if (!ready) { nextPress = nextEnter = 0; return; }
        if (!held && now >= nextPress)
        {
            if (enterHeld) { confirm?.Invoke(false); enterHeld = false; }
            // Space is held 40 ms and repeats every 400 ms. The first Enter comes 20 ms after
            // Space is released.
            send(true); held = true; releaseAt = now + 40; nextPress = now + 400; nextEnter = now + 60;
        }
        if (!held && !enterHeld && nextEnter > 0 && now >= nextEnter)
        {
            // Enter is held 35 ms, at 60, 180 and 300 ms into each 400 ms cycle.
            confirm?.Invoke(true); enterHeld = true; releaseEnter = now + 35; nextEnter = now + 120;
        }
    }

    internal void Stop()
    {
        if (held) send(false);
        if (enterHeld) confirm?.Invoke(false);
        held = enterHeld = false; nextPress = nextEnter = 0;
        // Dropping the last position keeps a stale one from counting as a jump, and so causing a
        // pause, after a restart.
        previousPosition = null;
    }
}
