using System.Numerics;
using System.Text.RegularExpressions;

namespace ValviNor;

// Tracks the minute named by the well inscription. The task counts only when the verified
// success sound arrives within that minute.
sealed class DrowningQuest
{
  DateTimeOffset? targetMinute;
  long jumpAt;
  /// <summary>
  /// Inscription sequence seen at death; that same sequence is ignored until another one arrives.
  /// </summary>
  long? invalidInscriptionSequence;

  internal bool Completed { get; private set; }
  internal bool HasJumped => jumpAt != 0;
  internal string? JumpTime => targetMinute?.ToString("HH:mm");

  internal void Reset()
  {
    targetMinute = null;
    jumpAt = 0;
    Completed = false;
    invalidInscriptionSequence = null;
  }

  internal void ResetAfterDeath(long inscriptionSequence)
  {
    Reset();
    invalidInscriptionSequence = inscriptionSequence;
  }

  internal void SetInscription(string? text, DateTimeOffset? clock, long inscriptionSequence = 0)
  {
    if (invalidInscriptionSequence == inscriptionSequence) return;

    invalidInscriptionSequence = null;

    // A new valid inscription makes an old jump stale. Death is handled separately above,
    // because the same inscription may still be selected after the character revives.
    targetMinute = null;
    jumpAt = 0;
    // The old target is cleared even when the clock or text is missing.
    if (clock is not { } earth || text is null) return;

    var match = Regex.Match(text, @"в (\d{1,2}):(\d{2})");

    if (!match.Success || !int.TryParse(match.Groups[1].Value, out var hour) ||
        !int.TryParse(match.Groups[2].Value, out var minute) || hour > 23 || minute > 59) return;

    // Uses the clock's date and offset; an earlier time is never moved to the next day.
    var latest = new DateTimeOffset(
      earth.Year,
      earth.Month,
      earth.Day,
      hour,
      minute,
      0,
      earth.Offset);

    // Accepted while its minute has not passed: at 14:05:30 "в 14:05" counts, "в 14:04" does not.
    if (earth < latest.AddMinutes(1)) targetMinute = latest;
  }

  /// <summary>
  /// Half-open window: [target, target + 1 min).
  /// </summary>
  internal bool InWindow(DateTimeOffset clock) =>
    targetMinute is { } target && clock >= target && clock < target.AddMinutes(1);

  internal bool Waiting(DateTimeOffset? clock) =>
    !Completed &&
    clock is { } at &&
    targetMinute is { } target &&
    at < target;

  internal void WellEntered(Vector3? player, DateTimeOffset? clock, long now)
  {
    Jump(player, clock, now);
  }

  internal string Diagnostics => $"target={targetMinute:HH:mm}, jumpAt={jumpAt}";

  internal void Jump(Vector3? player, DateTimeOffset? clock, long now)
  {
    if (Completed || player is not { } p || clock is not { } c || !InWindow(c)) return;

    var d = p - WellBoundary.Center;

    // 9 is 3 squared: within 3 units horizontally and 5 vertically of the well centre.
    if (d.X * d.X + d.Y * d.Y <= 9 && Math.Abs(d.Z) <= 5) jumpAt = now;
  }

  // The successful-bottom sound completes the task immediately even if the headstone inscription
  // or nickname is delayed. A bare headstone/nickname is intentionally not enough.
  internal bool Confirm(DateTimeOffset? clock, float? height, bool verifiedSuccessSound)
  {
    // Needs the verified sound inside the window and a finite height of at least 1950.
    if (!verifiedSuccessSound || clock is not { } c || !InWindow(c) ||
        height is not { } ground || !float.IsFinite(ground) || ground < 1950f) return false;

    Completed = true;

    return true;
  }

  internal string Status(DateTimeOffset? clock)
  {
    if (Completed) return "Утонуть в колодце: выполнено";
    if (clock is not { } now) return "Утонуть в колодце: не выполнено · часы недоступны";
    if (targetMinute is not { } target) return "Утонуть в колодце: не выполнено · ожидание новой надписи";

    // Side effect: an expired target is dropped, so InWindow and Waiting then return false.
    if (now >= target.AddMinutes(1))
    {
      targetMinute = null;
      jumpAt = 0;

      return "Утонуть в колодце: не выполнено · время истекло, ждём звук надгробия";
    }

    return $"Утонуть в колодце: не выполнено · цель {target:HH:mm} · " +
           (InWindow(now) ? "прыгайте сейчас" : "ожидание минуты");
  }
}
