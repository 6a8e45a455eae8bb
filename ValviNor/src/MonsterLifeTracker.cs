/*
 * Names a few monster models and decides when a downed monster stops counting as alive. Alive
 * counts consecutive down polls per entity. DownPose walks a linked list behind a render object
 * through a caller-supplied memory reader to detect the down state.
 */
using System.Collections.Generic;using System.Linq;using System.Runtime.InteropServices;
namespace ValviNor;

static class MonsterModels
{
    internal static readonly Dictionary<int,string> Names = new()
    {
        [2893]="Маджини",
        [2895]="Демогоргон",
        [2896]="Packboy",
        [2897]="Ликер",
        [2898]="Лиза"
    };
    internal static bool Contains(int id)=>Names.ContainsKey(id);
}

/// <summary>Separates dying monsters from live models that reuse entity memory.</summary>
sealed class MonsterLifeTracker
{
    readonly Dictionary<uint,int>downPolls=new();
    /// <summary>Returns false once a fainted monster remains down for two radar polls.</summary>
    internal bool Alive(uint entity,int model,bool down)
    {
        if(!down)
        {
            downPolls.Remove(entity);
            return true;
        }
        // The count is capped at 2, so the first down poll still returns true and the second and
        // later ones return false; any poll that is not down resets the count.
        int polls=Math.Min(2,downPolls.GetValueOrDefault(entity)+1);
        downPolls[entity]=polls;
        return polls<2;
    }
    internal void Clear()=>downPolls.Clear();
    internal static bool DownPose(Func<uint,int,byte[]> read,uint renderObject)
    {
        uint Pointer(uint address)
        {
            byte[] bytes=read(address,4);
            return bytes is {Length:4}?BitConverter.ToUInt32(bytes):0u;
        }
        // Addresses below 65536 are treated as empty, so the walk is skipped and false is
        // returned.
        uint chain=renderObject>=65536u?Pointer(renderObject+60u):0u;
        if(chain<65536u)return false;
        uint node=Pointer(chain);
        var visited=new HashSet<uint>();
        // The walk stops after 12 nodes, at a link below the address floor, or on revisiting a
        // node, so a cyclic list cannot loop forever.
        for(int step=0;step<12&&node>=65540u&&visited.Add(node);step++)
        {
            byte[] block=read(node-4u,56);
            if(block is not {Length:56})break;
            uint target=BitConverter.ToUInt32(block,20);
            float weight=BitConverter.ToSingle(block,24);
            if(target>=65536u)
            {
                byte[] tag=read(target,4);
                // A node matches when its target begins with the expected tag value and its weight
                // is finite and at least 0.9.
                if(tag is {Length:4}&&BitConverter.ToUInt32(tag)==4245170662u&&float.IsFinite(weight)&&weight>=0.9f)return true;
            }
            node=BitConverter.ToUInt32(block,4);
        }
        return false;
    }
}
