/*
 * Turns event chat messages into notices tied to scheduled event slots, and then works out each
 * slot's live state. Parse matches a message's event name and its announced start delay to the
 * nearest upcoming slot of the same name. Evaluate combines every notice for that slot, up to the
 * given moment, into a phase, a participant snapshot, counting status and any case reward. Check
 * is a self-test over hand-built messages that throws InvalidOperationException at the first
 * expectation that fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Pipes;
using System.Drawing;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Net;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;

namespace ValviNor {
/// <summary>
/// Whitespace is collapsed and everything from the join-instructions phrase onward is cut off
/// before matching. The condition text between the lead phrase and the case name may be at most 180
/// characters. FinishRequired is true only when that condition contains the finish stem; with no
/// match the result is null.
/// </summary>
internal static class ComputerClubEvent { internal static CaseReward ParseReward(string text) { text = Regex.Replace(WebUtility.HtmlDecode(text), "\\s+", " "); text = Regex.Split(text, "Принять участие\\s*:", RegexOptions.IgnoreCase)[0]; Match match = Regex.Match(text, "Случайный участник(?<condition>[^.!?]{0,180}?)получит\\s+(?<case>Кейс\\s+[^.!?]{1,120})", RegexOptions.IgnoreCase); return match.Success ? new CaseReward(match.Groups["case"].Value.Trim().TrimEnd('.'), match.Groups["condition"].Value.Contains("финиш", StringComparison.OrdinalIgnoreCase)) : null; }
 /// <summary>
 /// Returns null when the text lacks the leading quoted event name or when no same-named slot is
 /// found.
 /// </summary>
 internal static Notice Parse(GameHistory.Entry entry) {
  string text = WebUtility.HtmlDecode(entry.Text);
  Match m = Regex.Match(text, "^Мероприятие «(?<name>[^»]+)»\\s+", RegexOptions.IgnoreCase);
  if (!m.Success) return null;
  DateTimeOffset when = entry.At;
  string name = m.Groups["name"].Value;
  // A trailing TDM tag is removed, and any name starting with the zombie stem is collapsed to one
  // name, so that both match schedule slot names.
  name = Regex.Replace(name, "\\s*\\(TDM\\)\\s*$", "", RegexOptions.IgnoreCase);
  if (name.StartsWith("Зомб", StringComparison.OrdinalIgnoreCase)) name = "Зомби";
  Match start = Regex.Match(text, "начн[её]тся через (\\d+) мин", RegexOptions.IgnoreCase);
  // The start is estimated from the entry's timestamp, not its clock text, so a local clock string
  // cannot shift it. Example: a message at 21:24 saying the event begins in 1 minute gives 21:25;
  // with no delay phrase the message time itself is used.
  DateTimeOffset estimate = start.Success ? when.AddMinutes(int.Parse(start.Groups[1].Value)) : when;
  // Slots are listed from one hour before the estimate, so a message sent just after its start
  // still finds that slot. Among slots with the same name, the one whose time is closest to the
  // estimate wins.
  var slot = ComputerClubSchedule.Upcoming(estimate.AddHours(-1), TimeZoneInfo.Utc).Where(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).MinBy(x => Math.Abs((x.ServerTime - estimate).TotalSeconds));
  return slot == null ? null : new Notice(entry, name, when, slot.ServerTime, text);
 }
        internal static State Evaluate(ComputerClubSchedule.Slot slot, DateTimeOffset now, IEnumerable<Notice> notices) {
  // Only notices for exactly this slot's start and name count, and notices up to 3 seconds after
  // now are allowed in. Ordering by time lets the last snapshot and the last reward win.
  Notice[] matches = notices.Where(x => x.Start == slot.ServerTime && x.Name.Equals(slot.Name, StringComparison.OrdinalIgnoreCase) && x.At <= now.AddSeconds(3)).OrderBy(x => x.At).ToArray();
  bool cancelled = matches.Any(x => Regex.IsMatch(x.Text, "отменен[оа]?|отменён[оа]?", RegexOptions.IgnoreCase));
  bool concluded = matches.Any(x => Regex.IsMatch(x.Text, "(?:завершилось|закончилось|отменено)", RegexOptions.IgnoreCase));
  bool started = matches.Any(x => Regex.IsMatch(x.Text, "\\bначалось\\b", RegexOptions.IgnoreCase));
  // Each valid registered/capacity pair overwrites the previous one, and pairs where registered
  // exceeds capacity are skipped. Example: 3/100 gives 3 and 100.
  int? participants = null, capacity = null; foreach(Notice n in matches) { Match snap = Regex.Match(n.Text, "Участников зарегистрировано:\\s*(\\d+)\\s*/\\s*(\\d+)", RegexOptions.IgnoreCase); if(snap.Success && int.TryParse(snap.Groups[1].Value, out int p) && int.TryParse(snap.Groups[2].Value, out int c) && p >= 0 && p <= c) { participants = p; capacity = c; } }
  bool confirmedFinish = matches.Any(x=>Regex.IsMatch(x.Text,"Результаты не будут (?:зачтены|учтены).*?/eventstats",RegexOptions.IgnoreCase));
  bool startedCountable = started && !confirmedFinish && !cancelled;
  // Counted is false once the not-counted results message is seen, true for a start with neither
  // that message nor a cancellation, and null otherwise, for example during registration.
  bool? counted = confirmedFinish ? false : startedCountable ? true : null;
  // A countable start replaces the snapshot with 10 and leaves capacity unchanged.
  if(startedCountable) participants = 10;
  // With no concluding message, the slot is treated as finished 24 minutes after its start.
  bool timedOut = now >= slot.ServerTime.AddMinutes(24), confirmed = !cancelled && (concluded || timedOut);
  // Cancellation outranks completion, which outranks play. Play begins at the start time even
  // without a start message, and registration covers the 5 minutes before it.
  string phase = cancelled ? "Отменено" : confirmed ? "Завершено" : started || now >= slot.ServerTime ? "Идёт игра" : now >= slot.ServerTime.AddMinutes(-5) ? "Идёт регистрация" : "Ожидается";
  // Only the latest notice that carries a recognisable reward is used.
  CaseReward reward = matches.Select(x => ParseReward(x.Text)).LastOrDefault(x => x != null);
  return new State(phase, participants, capacity, counted, concluded, timedOut && !concluded, startedCountable, reward);
 }
        /// <summary>
        /// The slot's server and display times are both set to the same start, and the messages sit
        /// 1 minute before, at, and 15 minutes after it.
        /// </summary>
        internal static void Check() { DateTimeOffset start = DateTimeOffset.Parse("2026-12-06T21:25:00+03:00"); var slot = new ComputerClubSchedule.Slot(start, start, "Паркур"); GameHistory.Entry reg = Message("1", -1, "начнется через 1 мин. Участников зарегистрировано: 3/100"), begin = Message("2", 0, "началось. Результаты не будут зачтены в /eventstats"), end = Message("3", 15, "завершилось");
  // The clock text is replaced but the timestamp is kept, which checks that Parse resolves the
  // start from the timestamp alone.
  var localStart = Parse(reg with { Clock = "19:24:00" }); if (localStart?.Start != start) throw new InvalidOperationException("Collector timezone shifted event cycle");
  var positive = Message("positive", 0, "началось");
  var ordinary = Evaluate(slot, start.AddMinutes(1), Notices(new[] { reg, positive })); if (!ordinary.AtLeastTen || ordinary.Counted != true || ordinary.Phase != "Идёт игра") throw new InvalidOperationException("Ordinary start must imply 10+ participants");
  Notice liveZombie = Parse(new GameHistory.Entry("live","events","ROSE","Test_Player","Мероприятие «Зомби» началось","21:54:58",DateTimeOffset.Parse("2026-12-06T20:54:58Z")));
  if(liveZombie.Start!=DateTimeOffset.Parse("2026-12-06T23:55:00+03:00"))throw new InvalidOperationException("Local chat time moved Zombies to previous cycle");
  if(Evaluate(new ComputerClubSchedule.Slot(liveZombie.Start,liveZombie.Start,"Зомби"),DateTimeOffset.Parse("2026-12-06T20:56:00Z"),new[]{liveZombie}).Phase!="Идёт игра")throw new InvalidOperationException("Live Zombies marked complete");
  Notice cancelled = Parse(new GameHistory.Entry("cancel", "events","ROSE","Test_Player","Мероприятие «Гонка вооружений (TDM)» отменено","22:24:54",DateTimeOffset.Parse("2026-12-06T21:24:54Z")));
  if(Evaluate(new ComputerClubSchedule.Slot(cancelled.Start,cancelled.Start,"Гонка вооружений"),cancelled.At,new[]{cancelled}).Phase!="Отменено")throw new InvalidOperationException("TDM cancellation ignored");
  var notices = Notices(new[] { reg, begin, end }); if (notices.Any(x => x.Start != start)) throw new InvalidOperationException("Event messages assigned to different starts");
  // These checks pin the registration boundary: 6 minutes before the start the slot is still
  // waiting, and 5 minutes before it registration has begun.
  if (Evaluate(slot, start.AddMinutes(-6), []).Phase != "Ожидается" || Evaluate(slot, start.AddMinutes(-5), []).Phase != "Идёт регистрация") throw new InvalidOperationException("Registration boundary incorrect");
  var registration = Evaluate(slot, start.AddMinutes(-1), notices);
  if (registration.Participants != 3 || registration.Counted != null) throw new InvalidOperationException("Participant snapshot or registration accounting incorrect");
  var playing = Evaluate(slot, start.AddMinutes(2), notices); if (playing.Phase != "Идёт игра" || playing.Counted != false) throw new InvalidOperationException("Started event accounting incorrect");
  if (!Evaluate(slot, start.AddMinutes(16), notices).ConfirmedFinish) throw new InvalidOperationException("Completion message ignored");
  // These checks pin the timeout boundary: one second before 24 minutes the event is still
  // running, and at exactly 24 minutes it has timed out.
  if (Evaluate(slot, start.AddMinutes(24).AddSeconds(-1), []).Phase != "Идёт игра" || !Evaluate(slot, start.AddMinutes(24), []).TimedOut) throw new InvalidOperationException("Fallback boundary incorrect");
  if (Evaluate(slot, start, []).Participants.HasValue) throw new InvalidOperationException("Unknown participants converted to zero");
          var registrationOnly=Message("4",-1,"начнется через 1 мин. Участников зарегистрировано: 10/100");
 // A registration of 10 before any start message must leave Counted null.
 if(Evaluate(slot,start,Notices(new[]{registrationOnly})).Counted.HasValue)throw new InvalidOperationException("Registration snapshot incorrectly treated as final count");
 var gift=Message("gift",-5,"начнется через 5 мин. Случайный участник, который финиширует, получит Кейс AMAZING «I». Принять участие: /gps → 5 → 4");
 var rewardState=Evaluate(slot,start.AddMinutes(-1),Notices(new[]{gift,reg}));
 if(rewardState.Reward?.Name!="Кейс AMAZING «I»"||!rewardState.Reward.FinishRequired)throw new InvalidOperationException("Parkour case condition lost");
 var zombieReward=ParseReward("Мероприятие «Зомби» начнется через 5 мин. Случайный участник получит Кейс AMAZING «I»");
 if(zombieReward==null||zombieReward.Name!="Кейс AMAZING «I»"||zombieReward.FinishRequired)throw new InvalidOperationException("Random participant case not recognized");
 if(ParseReward(reg.Text)!=null)throw new InvalidOperationException("Case invented for ordinary event");
 // Test messages are timestamped relative to the shared start, with matching clock text, and all
 // use the same event name prefix.
 GameHistory.Entry Message(string id, int minutes, string text) => new GameHistory.Entry(id, "events", "ROSE", "Test_Player", "Мероприятие «Паркур» " + text, start.AddMinutes(minutes).ToString("HH:mm:ss"), start.AddMinutes(minutes)); }
        /// <summary>
        /// Entries that Parse rejects are dropped rather than kept as nulls.
        /// </summary>
        internal static Notice[] Notices(IEnumerable<GameHistory.Entry> entries) => entries.Select(Parse).OfType<Notice>().ToArray();
/// <summary>
/// State.Participants stays null when no snapshot was seen, and AtLeastTen mirrors the
/// countable-start flag.
/// </summary>
internal sealed record Notice(GameHistory.Entry Source,string Name,DateTimeOffset At,DateTimeOffset Start,string Text); internal sealed record CaseReward(string Name,bool FinishRequired); internal sealed record State(string Phase,int? Participants,int? Capacity,bool? Counted,bool ConfirmedFinish,bool TimedOut,bool AtLeastTen,CaseReward Reward=null); }
}
