/*
 * Tracks the ore objects (models 7234 to 7237) seen in each game frame, records how far from a
 * standing player newly appearing ores show up, and keeps durability readings per entity. Observe
 * drives the shared state: it resets the scope when needed, rebuilds the current ore list and
 * remembers this frame's sightings. ObserveDurability accepts only rows that match an ore from the
 * latest Observe call. Configuration, DurabilityText and SpawnCaption read this state from the one
 * Shared instance.
 */
using System.Numerics;
using System.Text.Json;
namespace ValviNor;

// Mining observations must stay scoped to the live account on one game process.
internal sealed class MiningTelemetry
{
    internal sealed record class Durability(int Model,int Generation,int Current,int Maximum,long At);
    internal static readonly MiningTelemetry Shared=new();
    internal bool Enabled;long observedAt;internal int ProcessId;
    internal GameObject[] Ores=Array.Empty<GameObject>();
    bool inQuarry;
    Vector3?anchor;
    long stableAt;string scope="";
    /// <summary>
    /// Identity keys from the previous Observe call; the current frame is compared against them to
    /// find ores that were not there before.
    /// </summary>
    readonly HashSet<(uint,int,int,Vector3)>previous=new();
    bool baseline;
    Vector3?lastContext;
    readonly Dictionary<uint,Durability>durability=new();
    internal readonly List<double>NewDistances=new();
    internal void Observe(GameFrame frame,long now)
    {
        if(!Enabled||frame.GameProcessId<=0||frame.PlayerPosition is not Vector3 player)return;
        inQuarry=MiningModels.InQuarry(player);observedAt=now;
        // A change of process id, server or nickname starts a fresh scope and drops every earlier
        // sighting, durability reading and spawn distance.
        string current=frame.GameProcessId+":"+GameAccounts.Current?.Server+":"+GameAccounts.Current?.Nickname;
        if(current!=scope)
        {
            scope=current;ProcessId=frame.GameProcessId;previous.Clear();durability.Clear();NewDistances.Clear();baseline=false;lastContext=null;
            anchor=player;stableAt=now;
        }
        // The stillness timer restarts whenever the player drifts more than one unit from the
        // anchor.
        if(anchor is not Vector3 start||Vector3.Distance(start,player)>1f){anchor=player;stableAt=now;}
        GameObject[] ores=frame.Objects.Where(o=>o.Id is>=7234 and<=7237).ToArray();
        var seen=ores.Select(Key).ToHashSet();
        // A new ore is measured only after one baseline frame and three seconds of standing within
        // one unit of the anchor, so ores that come into view by walking are not recorded; only
        // the latest 512 distances are kept.
        if(baseline&&now-stableAt>=3000)foreach(var o in ores)if(!previous.Contains(Key(o))){NewDistances.Add(Vector3.Distance(player,o.Position));if(NewDistances.Count>512)NewDistances.RemoveAt(0);}
        previous.Clear();previous.UnionWith(seen);baseline=true;Ores=ores;
        if(ores.Length>0)lastContext=ores.OrderBy(o=>o.Distance).First().Position;
        // A stored reading is dropped once no current ore has the same address, model and
        // generation, so a later ore at a reused address does not inherit an old value.
        foreach(var address in durability.Keys.Where(a=>!ores.Any(o=>o.EntityAddress==a&&o.Id==durability[a].Model&&o.ObjectGeneration==durability[a].Generation)).ToArray())durability.Remove(address);
    }
    /// <summary>
    /// Position joins the key only for ores with address zero, telling those apart by where they
    /// stand; for addressed ores it is zeroed.
    /// </summary>
    static (uint,int,int,Vector3)Key(GameObject o)=>(o.EntityAddress,o.Id,o.ObjectGeneration,o.EntityAddress==0?o.Position:Vector3.Zero);
    /// <summary>
    /// Returns null unless enabled, in the quarry, bound to a process and observed within 1500 ms
    /// by Environment.TickCount64, so Observe must be given times on that clock; activeHold is true
    /// when any ore is within 6 units.
    /// </summary>
    internal object?Configuration() => Enabled&&inQuarry&&ProcessId>0&&Environment.TickCount64-observedAt<=1500?new{pid=ProcessId,activeHold=Ores.Any(o=>o.Distance<=6),ores=Ores.Select(o=>new{address=o.EntityAddress,model=o.Id,generation=o.ObjectGeneration,x=o.Position.X,y=o.Position.Y,z=o.Position.Z}).ToArray()}:null;
    internal void ObserveDurability(JsonElement data)
    {
        // Rows are ignored unless the pid matches the process recorded by Observe and rows is an
        // array.
        if(!Enabled||!data.TryGetProperty("pid",out var process)||!process.TryGetInt32(out var pid)||pid!=ProcessId||!data.TryGetProperty("rows",out var rows)||rows.ValueKind!=JsonValueKind.Array)return;
        foreach(var row in rows.EnumerateArray())try
        {
            // A malformed row, such as one with a missing property, a wrong type or an
            // out-of-range number, is skipped and the remaining rows still run.
            uint address=row.GetProperty("address").GetUInt32();int model=row.GetProperty("model").GetInt32();int generation=row.GetProperty("generation").GetInt32();
            int value=row.GetProperty("current").GetInt32(),maximum=row.GetProperty("maximum").GetInt32();
            // A reading needs 0 <= current <= maximum <= 100000 with a positive maximum and must
            // match an ore from the last frame; for example, 40 / 120 is kept and 130 / 120 is
            // skipped.
            if(value<0||maximum<=0||value>maximum||maximum>100000||!Ores.Any(o=>o.EntityAddress==address&&o.Id==model&&o.ObjectGeneration==generation))continue;
            durability[address]=new Durability(model,generation,value,maximum,Environment.TickCount64);
        }catch(Exception error)when(error is InvalidOperationException or KeyNotFoundException or FormatException or OverflowException){}
    }
    /// <summary>
    /// The stored reading is shown only while its model and generation still match the ore;
    /// otherwise the dash placeholder is shown.
    /// </summary>
    internal string DurabilityText(GameObject ore)=>durability.TryGetValue(ore.EntityAddress,out var value)&&value.Model==ore.Id&&value.Generation==ore.ObjectGeneration?$"{value.Current} / {value.Maximum}":"Прочность —";
    internal bool InContext(Vector3?player)=>MiningModels.InQuarry(player);
    /// <summary>
    /// Gives the smallest and largest recorded spawn distance in whole metres and the number of
    /// samples.
    /// </summary>
    internal string SpawnCaption=>NewDistances.Count==0?"Замер: ждём новые руды":$"Новые появления: {NewDistances.Min():0}–{NewDistances.Max():0} м · {NewDistances.Count}";
}
