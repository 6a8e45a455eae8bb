using System.Collections.Generic;using System.Linq;
using System.Text.Json;using System.Text.RegularExpressions;
namespace ValviNor;
internal sealed class RunStatistics
{
    internal sealed class Run
    {
        public string Id{get;set;}=System.Guid.NewGuid().ToString("N");
        public string Game{get;set;}="";
        public System.DateTimeOffset Started{get;set;}
        public System.DateTimeOffset? Finished{get;set;}
        public int? Experience{get;set;}
        public int? Candy{get;set;}
        public bool Estimated{get;set;}
        public int Pid{get;set;}
        public System.DateTimeOffset LastInside{get;set;}
        public System.DateTimeOffset? Confirmed{get;set;}
        /// <summary>
        /// The character that finished the run (RunStatistics.User at that time). A run without one (finished
        /// before a character was bound, restored from the server, added by hand) is the bound character's.
        /// </summary>
        public string OwnerName{get=>string.IsNullOrEmpty(ownerName)?RunStatistics.Shared.User:ownerName;set=>ownerName=value;}
        private string? ownerName;
        public string EventId{get;set;}=TrackedGame.ActiveEventId;
        internal double Seconds=>RunStatistics.Seconds(this);
        internal int Duration=>(int)Seconds;
        internal System.DateTime LocalFinished=>(Finished??Started).LocalDateTime;
    }
    internal static class ProgressFormat
    {
        /// <summary>
        /// count labels from maximum down to minimum, as m:ss. 0..300 in 6 labels gives 5:00, 4:00 … 0:00.
        /// </summary>
        internal static string[] DurationAxisLabels(int minimum,int maximum,int count)=>System.Linq.Enumerable.Range(0,count)
            .Select(i=>(int)System.Math.Round(minimum+(maximum-minimum)*(count-1-i)/(double)System.Math.Max(1,count-1)))
            .Select(seconds=>$"{seconds/60}:{seconds%60:00}").ToArray();
    }
    /// <summary>The character whose runs the statistics show: the one PlayerProgress is bound to.</summary>
    internal string User=>PlayerProgress.Shared.Value.Nickname;
    internal sealed class Data
    {
        public Run? Active{get;set;}
        public System.Collections.Generic.List<Run> History{get;set;}=new();
        public System.Collections.Generic.List<string> RewardIds{get;set;}=new();
        public bool WasOutside{get;set;}
    }
    internal static readonly RunStatistics Shared=new();
    private static string FilePath=>System.IO.Path.Combine(Settings.Folder,"run-statistics.json");
    private Data data=new();
    private bool testing,unreadable;
    private RunStatistics()
    {
        // A missing or unreadable file leaves empty data. An unreadable one is first moved aside to
        // .unreadable, so saving does not overwrite its history; one that cannot be moved (locked) is
        // not saved over while this client runs.
        try{data=JsonSerializer.Deserialize<Data>(System.IO.File.ReadAllText(FilePath))??new();}
        catch{if(System.IO.File.Exists(FilePath))try{System.IO.File.Move(FilePath,FilePath+".unreadable",true);}catch{unreadable=true;}}
    }
    private void Save(bool required=false)
    {
        // Writing to a temporary file and then replacing the real one keeps a partial write out of
        // the real file. Only required saves let IO and access errors escape.
        if(testing||unreadable) return; System.IO.Directory.CreateDirectory(Settings.Folder); string temp=FilePath+".tmp";
        try{System.IO.File.WriteAllText(temp,JsonSerializer.Serialize(data,Settings.JsonOptions));System.IO.File.Move(temp,FilePath,true);}
        catch(System.IO.IOException) when(!required){}catch(System.UnauthorizedAccessException) when(!required){}
    }
    internal IReadOnlyList<Run> History=>data.History;
    internal Run? Active=>data.Active;
    /// <summary>
    /// The first matching zone wins, so the order of checks settles overlaps.
    /// </summary>
    internal static string? Zone(GameFrame frame)
    {
        if(OverlayRange.NearWell(frame.PlayerPosition)) return "Потерянная кассета";
        if(CabinQuest.Contains(frame.PlayerPosition)) return "Хижина в лесу";
        if(ShipZone.Contains(frame.PlayerPosition)) return "Корабль-призрак";
        if(TrapZone.Contains(frame.PlayerPosition)) return "Хэллоуинская западня";
        return CannibalZone.Contains(frame.PlayerPosition)?"Людоеды":null;
    }
    internal void Observe(GameFrame frame,bool cassetteComplete,bool cabinComplete,bool shipComplete,bool newEntry=false)
    {
        System.DateTimeOffset now=System.DateTimeOffset.UtcNow;string? zone=Zone(frame);
        // Leaving the run's zone is remembered, so that coming back counts as a new attempt.
        if(data.Active is not null&&zone!=data.Active.Game) data.WasOutside=true;
        // An active run closed here goes into history only if a completion was confirmed.
        // Otherwise it is discarded.
        if(data.Active is not null&&zone==data.Active.Game&&(newEntry||data.WasOutside))
        {
            // The boss may kill an attempt without an immediate completion signal. Once a reward proves
            // the first attempt ended, start a new attempt rather than treating it as one very long run.
            if(data.Active.Confirmed is not null) Finish(data.Active,now);
            data.Active=null;data.WasOutside=false;Save();
        }
        // A process id of 0 or less is treated as unknown and does not end the run.
        // A run started while the id was unknown takes the first known one.
        if(data.Active is {Pid:<=0} adopting&&frame.GameProcessId>0)adopting.Pid=frame.GameProcessId;
        if(data.Active is not null&&((data.Active.Pid!=frame.GameProcessId&&frame.GameProcessId>0)||
            now-data.Active.LastInside>System.TimeSpan.FromMinutes(2)||(zone is not null&&zone!=data.Active.Game)))
        {
            if(data.Active.Confirmed is not null)Finish(data.Active,now);data.Active=null;Save();
        }
        if(zone is not null&&data.Active is null)
        {
            data.Active=new Run{Game=zone,Started=now,LastInside=now,Pid=frame.GameProcessId};
            data.WasOutside=false;Save();
        }
        Run? run=data.Active;if(run is null)return;
        // LastInside is refreshed at most every 5 s to limit saves. The 2-minute checks depend on
        // it.
        if(zone==run.Game&&now-run.LastInside>System.TimeSpan.FromSeconds(5)){run.LastInside=now;Save();}
        // The trap and cannibal zones have no completion flag here, so only a reward message can
        // confirm them.
        bool complete=run.Game=="Потерянная кассета"?cassetteComplete:run.Game=="Хижина в лесу"?cabinComplete:run.Game=="Корабль-призрак"&&shipComplete;
        if(complete&&run.Confirmed is null){run.Confirmed=now;Save();}
        // Finishing waits 8 s after confirmation so late reward messages still attach. Finished is
        // set to the confirmation time.
        if(run.Confirmed is not null&&now-run.Confirmed.Value>System.TimeSpan.FromSeconds(8))Finish(run,now);
    }
    private void Finish(Run run,System.DateTimeOffset now)
    {
        // Finishing twice never adds a duplicate, because the check goes by Id.
        if(data.History.Any(r=>r.Id==run.Id))return;
        run.Finished=run.Confirmed??now;run.OwnerName=User;data.History.Add(run);Save();
    }
    internal void Reward(string id,string text,System.DateTimeOffset at)
    {
        if(data.RewardIds.Contains(id))return;data.RewardIds.Add(id);
        // Only the newest 512 ids are kept, so an older id seen again would be counted again.
        if(data.RewardIds.Count>512)data.RewardIds.RemoveRange(0,data.RewardIds.Count-512);
        Run? run=data.Active;
        // A reward with no matching run is ignored but still saved, so its id stays recorded.
        if(run is null||at<run.Started-System.TimeSpan.FromSeconds(2)||at-run.LastInside>System.TimeSpan.FromMinutes(2))
        {Save();return;}
        // Removes colour codes like {FFCC00} and markup tags before matching.
        text=Regex.Replace(text,@"\{[0-9a-fA-F]{6,8}\}|<[^>]+>","");
        System.Text.RegularExpressions.Match candy=Regex.Match(text,@"(?:получили|получено|начислено)\s*([\d\s\u00A0]+)\s*конфет",RegexOptions.IgnoreCase);
        System.Text.RegularExpressions.Match xp=Regex.Match(text,@"(?:получили|получено|начислено)\s*([\d\s\u00A0]+)\s*(?:EXP|опыта).*?AMAZING\s*PASS",RegexOptions.IgnoreCase);
        // Group separators are stripped, so "1 500" gives 1500. A value too large for int gives
        // null.
        int? Number(System.Text.RegularExpressions.Match m) { return m.Success&&int.TryParse(Regex.Replace(m.Groups[1].Value,@"\D",""),out int n)?n:null; }
        if(Number(candy)is int c){run.Candy=c;if(!testing)PlayerProgress.Shared.Award(id,c,at);}
        if(Number(xp)is int x)run.Experience=x;
        if(candy.Success||xp.Success){run.Confirmed??=at;
            // Keeps a history entry with the same Id in step with rewards that arrive after
            // finishing.
            if(data.History.FirstOrDefault(r=>r.Id==run.Id)is{} h){h.Candy=run.Candy;h.Experience=run.Experience;}}
        Save();
    }
    internal void MergeCloud(System.Collections.Generic.IEnumerable<Run> runs)
    {
        bool changed=false,differed=false;
        foreach(Run incoming in runs.Where(r=>!string.IsNullOrEmpty(r.Id)))
        {
            differed=true;Run? local=data.History.FirstOrDefault(r=>r.Id==incoming.Id);
            if(local is null){data.History.Add(incoming);changed=true;continue;}
            // Pid, LastInside and Confirmed are neither compared nor copied.
            if(local.Game==incoming.Game&&local.Started==incoming.Started&&local.Experience==incoming.Experience&&
               local.Candy==incoming.Candy&&local.Finished==incoming.Finished&&local.Estimated==incoming.Estimated)
                continue;
            // A restore with the same identity may contain a corrected duration or reward, so it wins.
            local.Started=incoming.Started;local.Experience=incoming.Experience;local.Candy=incoming.Candy;
            local.Finished=incoming.Finished;local.Estimated=incoming.Estimated;changed=true;
        }
        // Saves after any incoming run with an Id, even when nothing changed, and required save
        // errors are thrown.
        if(changed||differed)Save(true);
    }
    internal void SelfTest()
    {
        // Swaps in scratch data and sets testing, which suppresses saves and progress awards. The
        // finally block restores both.
        Data old=data;testing=true;
        try
        {
            System.DateTimeOffset now=System.DateTimeOffset.UtcNow;
            data=new Data{Active=new Run{Game="Потерянная кассета",Started=now-System.TimeSpan.FromMinutes(6),
                LastInside=now}};
            Reward("xp","Вы получили 2400 EXP для AMAZING PASS",now);
            Reward("candy","Вы получили 1500 конфет",now);
            if(data.Active.Experience!=2400||data.Active.Candy!=1500||data.Active.Confirmed is null)
                throw new System.Exception("Reward parsing failed");
            Finish(data.Active,now);Finish(data.Active,now);
            if(data.History.Count!=1)throw new System.Exception("Duplicate completion");
            Reward("candy","Вы получили 9999 конфет",now);if(data.Active.Candy!=1500)throw new System.Exception("Duplicate reward");
            data.Active=null;Reward("outside","Вы получили 100 конфет",now);
            if(data.History.Count!=1)throw new System.Exception("Reward outside session created a run");
            data=new Data();
            GameFrame source=new(0,System.Array.Empty<GameObject>(),null,"",null,null,null,null,null,
                ShipZone.Center,null,null,null,null,0,0,false,123,false,false,false,false,false,false,false,0,0);
            Observe(source,false,false,false,false);string first=data.Active!.Id;
            Reward("first-win","Вы получили 750 конфет",System.DateTimeOffset.UtcNow);
            Finish(data.Active,System.DateTimeOffset.UtcNow);
            Observe(source with{PlayerPosition=System.Numerics.Vector3.Zero},false,false,false,false);
            Observe(source,false,false,false,false);
            if(data.Active.Id == first||data.Active.Finished is not null)throw new System.Exception("Re-entry reused completed session");
            // An explicit New password entry may follow a lost completion feed. It must close the old
            // timer first, so a game without a completion signal can still count separate attempts.
            string unfinished=data.Active.Id;
            Observe(source,false,false,false,true);
            if(data.Active.Id==unfinished)throw new System.Exception("Explicit new entry reused session");
            RunStatistics.Run estimateRun=new(){Id="estimate-test",Game="Потерянная кассета",Started=now.AddMinutes(-6),Finished=now,Candy=null};
            FarmEstimates.Estimate estimate=FarmEstimates.Calculate(estimateRun.Game,new[]{estimateRun},3001);
            if(estimate.Runs!=3||estimate.Candy!=1500||System.Math.Abs(estimate.Hours!.Value-0.3)>0.0001)
                throw new System.Exception("Farm estimate rounding or time failed");
            // The first session day is authoritative; skipped days after a crash/excluded session remain zero.
            var empty=new[]{new Run{Started=now.AddDays(-4),Finished=now.AddDays(-4)}};
            if(FarmEstimates.RecordedDays(empty,now.LocalDateTime.Date)!=5)throw new System.Exception("Empty calendar days were excluded");
            data=new Data();MergeCloud(new[]{estimateRun});MergeCloud(new[]{estimateRun});
            if(data.History.Count!=1)throw new System.Exception("Cloud restore duplicated a run");
            var corrected=new Run{Id=estimateRun.Id,Game=estimateRun.Game,Started=now.AddMinutes(-3),Finished=now,Candy=estimateRun.Candy};
            MergeCloud(new[]{corrected});
            if(data.History.Count!=1||data.History[0].Started!=corrected.Started||data.History[0].Finished!=now)
                throw new System.Exception("Server duration correction was not restored");
            System.IO.File.WriteAllText(System.IO.Path.Combine(Settings.Folder,"statistics-self-test.txt"),
                "PASS: XP/candy parsing, completion deduplication, reward deduplication, outside-session reward ignored");
        }finally{data=old;testing=false;}
    }
    internal void AddManualCassette()
    {
        // The fixed Id means this record is added at most once.
        const string id="manual-cassette-20261114-2400-1500";
        if(data.History.Any(r=>r.Id==id))return;
        System.DateTimeOffset now=System.DateTimeOffset.UtcNow;
        // The active cassette run is dropped so it cannot finish as a second record of the same
        // completion.
        if(data.Active?.Game=="Потерянная кассета")data.Active=null;
        // The player supplied the reward but not the original start time; use a conservative fixed minimum.
        data.History.Add(new Run{Id=id,Game="Потерянная кассета",Started=now-System.TimeSpan.FromMinutes(6),
            Finished=now,Experience=2400,Candy=1500,Estimated=true});
        Save();
    }
    internal void RecoverShipHistory()
    {
        string path=System.IO.Path.Combine(Settings.Folder,"ship-quest-events.log");if(!System.IO.File.Exists(path))return;
        // A finish alone is not enough to rebuild a run. Only the old log's nearby
        // completion pair gives a usable start/finish boundary.
        System.DateTimeOffset[] finishes=System.IO.File.ReadLines(path).Where(l=>l.Contains("quest 4 completed:"))
            .Select(l=>System.DateTimeOffset.TryParse(l.Split(' ')[0],out System.DateTimeOffset t)?t:(System.DateTimeOffset?)null)
            .Where(t=>t is not null).Select(t=>t!.Value).OrderBy(t=>t).ToArray();
        // Each completion uses the previous one as its start. Pairs more than 1 h apart are
        // skipped, as are finishes older than 2 h and finishes within 90 s of a recorded ship run.
        for(int i=1;i<finishes.Length;i++)
        {
            System.DateTimeOffset finish=finishes[i],start=finishes[i-1];
            if(finish-start>System.TimeSpan.FromHours(1)||System.DateTimeOffset.UtcNow-finish>System.TimeSpan.FromHours(2))continue;
            if(data.History.Any(r=>r.Game=="Корабль-призрак"&&r.Finished is {} h&&System.Math.Abs((h-finish).TotalSeconds)<90))continue;
            data.History.Add(new Run{Id="recovered-ship-"+finish.ToUnixTimeSeconds(),Game="Корабль-призрак",
                Started=start,Finished=finish,Confirmed=finish,Estimated=true});
        }
        // An active run already carrying Finished is cleared.
        if(data.Active?.Finished is not null)data.Active=null;Save();
    }
    /// <summary>Candy expected for one completion.</summary>
    internal static int CandyValue(Run run)=>run.Game switch{"Хижина в лесу"=>450,"Потерянная кассета"=>1500,"Корабль-призрак"=>750,_=>run.Candy??0};
    /// <summary>
    /// An unfinished run gives 0, and a Finished earlier than Started is clamped to 0.
    /// </summary>
    internal static double Seconds(Run run)=>System.Math.Max(0,((run.Finished??run.Started)-run.Started).TotalSeconds);
}
/// <summary>The event whose mini-games the runs belong to; each new run is stamped with it.</summary>
internal static class TrackedGame
{
    internal const string ActiveEventId="halloween-2026";
}
