/*
 * Verifies that marker icons load and draw, and counts lost lives per character, capped at two.
 * The self-test renders each useful model and four extra ids into a bitmap, throws on the first
 * missing or blank icon, and writes a pass file. Tracker inputs only raise counts, while a new
 * process id, a zone change or a long stay outside the arena clears them.
 */
using System.IO;using System.Text;using System.Numerics;using System.Text.Json;using System.Text.RegularExpressions;
namespace ValviNor;
static class CannibalIconSelfTest{
 internal static void Run(){
  foreach(int crate in new[]{2041,5449,12730,12478,12440,12331})if(CannibalMarkerIcons.Assets[crate]!=$"marker_model_crate_{crate}.png")throw new System.InvalidOperationException($"Crate {crate} does not use its own model icon");
  using var markers=new DigitMarkers(false);
  int checked_markers=0;foreach(int model in Enumerable.Range(0,20000).Where(CannibalZone.Useful).Concat(new[]{-300051,-300052,-300053,-300054})){
   if(!DigitMarkers.Supports(model))throw new System.InvalidOperationException($"Missing icon for model {model}");
   using var image=new System.Drawing.Bitmap(96,128,System.Drawing.Imaging.PixelFormat.Format32bppArgb);
   using(var graphics=System.Drawing.Graphics.FromImage(image))markers.Draw(graphics,model,12,new(0,0,96,128),false);
   // Samples every fourth pixel of only the top 96 rows, and any nonzero alpha counts as drawn.
   bool visible=false;for(int y=0;y<96&&!visible;y+=4)for(int x=0;x<96&&!visible;x+=4)visible=image.GetPixel(x,y).A>0;
   if(!visible)throw new System.InvalidOperationException($"Empty icon for model {model}");
   checked_markers++;
  }
  File.WriteAllText(Path.Combine(Settings.Folder,"cannibal-icons-self-test.txt"),$"PASS: {checked_markers} useful object model icons loaded and drawn");
 }
}
static class CannibalLifeTracker{
 static readonly HashSet<string> seen=[];static readonly Dictionary<int,int>losses=[];static readonly Dictionary<int,HashSet<string>>bodies=[];static readonly Dictionary<int,int>reported=[];
 static readonly Dictionary<int,DateTimeOffset>lastLoss=[];static int arena,gamePid;static long outsideAt;static int? pendingGhost;static long pendingAt;
 /// <summary>
 /// Each character has two lives, so one loss leaves 1, and any count of two or more gives 0.
 /// </summary>
 internal static int Lives(int model)=>Math.Max(0,2-losses.GetValueOrDefault(model));
 static void Reset(){losses.Clear();lastLoss.Clear();bodies.Clear();reported.Clear();}
 /// <summary>
 /// Each distinct body key counts as one loss, so two keys reach the cap and duplicate keys change
 /// nothing.
 /// </summary>
 internal static void ObserveBody(int model,string key){if(!bodies.TryGetValue(model,out var ids))bodies[model]=ids=[];ids.Add(key);losses[model]=Math.Min(2,Math.Max(losses.GetValueOrDefault(model),ids.Count));}
 internal static void ObserveLocalDeaths(int model,int count){if(CannibalCharacters.Characters.ContainsKey(model)&&count>=0&&count<=2)losses[model]=Math.Max(losses.GetValueOrDefault(model),count);}
 internal static void ConfirmCurrentGhost(int model){if(CannibalCharacters.Characters.ContainsKey(model)){pendingGhost=model;pendingAt=Environment.TickCount64;}}
 internal static bool IsGhost(int model)=>Lives(model)==0;
 internal static void ObservePosition(Vector3? position,int processId=0){if(!position.HasValue)return;if(processId>0&&processId!=gamePid){Reset();arena=0;outsideAt=0;pendingGhost=null;gamePid=processId;}
  // Zone 0 means outside: counts reset after more than 1500 ms outside, and every later outside
  // update resets them again.
  int zone=CannibalZone.Map(position);long tick=Environment.TickCount64;if(zone==0){if(outsideAt==0)outsideAt=tick;if(tick-outsideAt>1500){Reset();arena=0;}return;}
  // A pending ghost takes effect at the next in-zone position, marking both lives lost only if it
  // is under two minutes old.
  outsideAt=0;if(arena!=0 && arena!=zone)Reset();arena=zone;if(pendingGhost is int pending){if(tick-pendingAt<120000)losses[pending]=2;pendingGhost=null;}}
 /// <summary>
 /// Skips records already seen by session and raw id; past 4096 entries the set is cleared, so
 /// older ids can pass again.
 /// </summary>
 internal static void Observe(string session,JsonElement record){if(!record.TryGetProperty("id",out var id)||!seen.Add(session+":"+id.GetRawText()))return;if(seen.Count>4096){seen.Clear();seen.Add(session+":"+id.GetRawText());}
  if(!record.TryGetProperty("event",out var ev)||(ev.GetString()!="cef_notifications_show"&& ev.GetString()!="cef_sys_notification_show"))return;
  // Only notices stamped within the last 20 seconds, and not in the future, are used.
  if(!record.TryGetProperty("time",out var tm)||!DateTimeOffset.TryParse(tm.GetString(),out var at)||(DateTimeOffset.Now-at).TotalSeconds is <0 or >20)return;
  if(!record.TryGetProperty("text",out var text))return;string? message=text.GetString();if(message is null)return;
  foreach(var(model,(player,role))in CannibalCharacters.Characters){
   if(!Regex.IsMatch(message,"\\[Ш[её]пот\\]\\s*"+Regex.Escape(role)+"\\s+погиб(?:[.!]|\\s*\\||$)",RegexOptions.CultureInvariant|RegexOptions.IgnoreCase))continue;
   // Repeats for one model within two seconds count once, and reported deaths add up to two and
   // never lower the existing losses.
   if(lastLoss.TryGetValue(model,out var previous)&&(at-previous).TotalSeconds<2)continue;lastLoss[model]=at;reported[model]=Math.Min(2,reported.GetValueOrDefault(model)+1);losses[model]=Math.Max(losses.GetValueOrDefault(model),reported[model]);}}
}
