using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
namespace ValviNor;

internal static class CannibalRoleTracker
{
    static int map,pid,samples;
    static Vector3? lastPlayer;static long lastAt;
    static int? localRole;
    static int? localDeaths;
    internal static bool LocalIsHunter=>localRole==1;
    internal static void ObserveLocalRole(int value){if(value is>=0and<=2)localRole=value;}
    internal static void DrawBloodRing(System.Drawing.Graphics g,System.Drawing.Rectangle bounds)
    {
        g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var outer=new System.Drawing.Pen(System.Drawing.Color.FromArgb(230,65,0,12),7);
        using var inner=new System.Drawing.Pen(System.Drawing.Color.FromArgb(245,195,14,40),3);
        g.DrawEllipse(outer,bounds);g.DrawEllipse(inner,bounds);
        using var drip=new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(235,150,5,28));
        for(int i=0;i<9;i++)
        {
            double angle=i*Math.PI*2/9;
            float px=bounds.X+bounds.Width/2f+(float)Math.Cos(angle)*bounds.Width/2f;
            float py=bounds.Y+bounds.Height/2f+(float)Math.Sin(angle)*bounds.Height/2f;
            g.FillEllipse(drip,px-3,py-2,6,4+i%3*2);
        }
    }
    internal static bool IsHunter(GameObject item)=>hunters.ContainsKey(item.EntityAddress)||knownHunterModels.Contains(item.Id);
    internal static bool IsHunterModel(int model)=>knownHunterModels.Contains(model);
    internal static int IdentityModel(GameObject item)=>hunters.GetValueOrDefault(item.EntityAddress,item.Id);
    internal static bool IsGhost(GameObject item)=>CannibalLifeTracker.IsGhost(IdentityModel(item));
    internal static void ObserveLocalDeaths(int value){if(value is>=0and<=2)localDeaths=value;}

    static readonly Dictionary<uint,Seen> previous=new();
    static readonly Dictionary<uint,int> hunters=new();
    static readonly HashSet<int> knownHunterModels=new();
    static readonly HashSet<string> totems=new();
    static readonly Dictionary<uint,long> invisibleSince=new();
    internal static bool LogEvents=true;
    static readonly HashSet<string> notices=new();
    internal static void Reset(){previous.Clear();hunters.Clear();knownHunterModels.Clear();totems.Clear();invisibleSince.Clear();samples=0;lastPlayer=null;lastAt=0;localRole=null;localDeaths=null;notices.Clear();}
    internal static void ObserveRole(string session,JsonElement notice)
    {
        if(!notice.TryGetProperty("event",out var name)||name.GetString()!="cef_hunter_game_set_player_info")return;
        if(!notice.TryGetProperty("id",out var id)||!notices.Add(session+id.GetRawText()))return;
        if(!notice.TryGetProperty("time",out var time)||!DateTimeOffset.TryParse(time.GetString(),out var observedAt)||Math.Abs((DateTimeOffset.Now-observedAt).TotalSeconds)>5||!notice.TryGetProperty("data",out var data)||data.ValueKind!=JsonValueKind.Object)return;
        if(data.TryGetProperty("role",out var role)&&role.ValueKind==JsonValueKind.Number&&role.TryGetInt32(out int value)&&value is>=0and<=2)localRole=value;
        if(data.TryGetProperty("deaths",out var deaths)&&deaths.ValueKind==JsonValueKind.Number&&deaths.TryGetInt32(out int count))ObserveLocalDeaths(count);
    }
    internal static void Observe(GameFrame frame,long now=0)
    {
        now=now==0?Environment.TickCount64:now;
        if(frame.PlayerPosition is not { } player)return;
        var zone=CannibalZone.Map(frame.PlayerPosition);
        if(zone!=map||pid!=frame.GameProcessId){Reset();map=zone;pid=frame.GameProcessId;}
        if(zone==0||frame.PlayerPosition is not { } playerPosition)return;
        var peds=frame.Objects.Where(o=>o.IsPed&&o.EntityAddress!=0&&o.Distance<=300).ToList();
        if(frame.LocalPlayerAddress!=0)peds.Add(new GameObject(frame.LocalPlayerModel,playerPosition,0,frame.LocalPlayerAddress,true));
        if(localRole==1&&frame.LocalPlayerAddress!=0)Confirm(frame.LocalPlayerAddress,frame.LocalPlayerModel,"bridge role");
        if(localDeaths is {} observedDeaths)CannibalLifeTracker.ObserveLocalDeaths(frame.LocalPlayerModel,observedDeaths);
        if(localRole==2)CannibalLifeTracker.ObserveLocalDeaths(frame.LocalPlayerModel,2);
        var nearPosition=lastPlayer is Vector3 old&&now-lastAt<=1500&&Vector3.Distance(old,playerPosition)<20;
        foreach(var ped in peds)
        {
            if(previous.TryGetValue(ped.EntityAddress,out var seen)&&seen.Generation!=ped.PedGeneration)
            {
                hunters.Remove(ped.EntityAddress);previous.Remove(ped.EntityAddress);invisibleSince.Remove(ped.EntityAddress);
            }
            if(!hunters.ContainsKey(ped.EntityAddress)&&knownHunterModels.Contains(ped.Id)&&peds.Count(p=>p.Id==ped.Id)==1)
                Confirm(ped.EntityAddress,ped.Id,"confirmed class reappeared");
            if(!ped.PedVisible)
            {
                if(!invisibleSince.ContainsKey(ped.EntityAddress))invisibleSince[ped.EntityAddress]=now;
            }
            else invisibleSince.Remove(ped.EntityAddress);
            if(previous.TryGetValue(ped.EntityAddress,out seen)&&now-seen.At<=1500&&hunters.ContainsKey(ped.EntityAddress))
            {
                if(seen.Model!=ped.Id)Log($"disguise entity={ped.EntityAddress:X} {seen.Model}->{ped.Id}");
                if(nearPosition&&Vector3.Distance(seen.Position,ped.Position)>20)Log($"teleport candidate entity={ped.EntityAddress:X} {seen.Position}->{ped.Position}");
                if(seen.Visible!=ped.PedVisible)Log($"visibility entity={ped.EntityAddress:X} visible={ped.PedVisible}");
            }
        }
        foreach(var totem in frame.Objects.Where(o=>o.Id==12296&&o.Distance<=300))
        {
            var key=$"{MathF.Round(totem.Position.X,1)},{MathF.Round(totem.Position.Y,1)},{MathF.Round(totem.Position.Z,1)}";
            if(totems.Add(key)&&samples>=5&&nearPosition&&totem.Distance<=285&&lastPlayer is Vector3 referencePosition&&Vector3.Distance(referencePosition,totem.Position)<=285)
            {
                var candidates=peds.Where(o=>!(o.EntityAddress==frame.LocalPlayerAddress&&localRole==0)&&previous.TryGetValue(o.EntityAddress,out var seen)&&now-seen.At<=1500).Select(o=>(Object:o,Distance:Math.Min(Vector3.Distance(o.Position,totem.Position),Vector3.Distance(previous[o.EntityAddress].Position,totem.Position)))).Where(o=>o.Distance<=4).OrderBy(o=>o.Distance).ToArray();
                if(candidates.Length==1||candidates.Length>1&&candidates[1].Distance-candidates[0].Distance>=2)Confirm(candidates[0].Object.EntityAddress,candidates[0].Object.Id,"new nearby totem");else Log("totem ambiguous: "+key);
            }
        }
        foreach(var ped in peds)previous[ped.EntityAddress]=new Seen(ped.Id,ped.Position,now,ped.PedVisible,ped.PedGeneration);
        foreach(uint address in previous.Where(p=>now-p.Value.At>30000&&!hunters.ContainsKey(p.Key)).Select(p=>p.Key).ToArray())previous.Remove(address);
        samples++;lastPlayer=playerPosition;lastAt=now;
    }
    static void Confirm(uint entity,int model,string reason)
    {
        if(hunters.ContainsKey(entity)||!knownHunterModels.Contains(model)&&knownHunterModels.Count>=2)return;
        knownHunterModels.Add(model);hunters[entity]=model;Log($"hunter entity={entity:X} model={model} reason={reason}");
    }
    static void Log(string text){if(!LogEvents)return;try{Directory.CreateDirectory(Settings.Folder);File.AppendAllText(Path.Combine(Settings.Folder,"cannibal-roles.log"),$"{DateTimeOffset.Now:o} {text}\n");}catch(IOException){}}
    sealed record Seen(int Model,Vector3 Position,long At,bool Visible,int Generation);
}
