using System;
using System.Linq; using System.Numerics;
namespace ValviNor;

internal static class CannibalRolesSelfTest
{
    internal static void Run()
    {
        CannibalZone.ObserveArea(3); CannibalRoleTracker.LogEvents = false;
        var origin=CannibalZone.Center; long now=1000;
        try{
        GameObject S(uint address,int model,float x,int generation=1)=>new GameObject(model,origin+new Vector3(x,0,0),MathF.Abs(x),address,true){PedGeneration=generation};
        GameObject P(float x)=>new GameObject(12296,origin+new Vector3(x,0,0),MathF.Abs(x),1000+(uint)x,false);
        GameFrame F(GameObject[] objects)=>new GameFrame(0,objects,null,"test",null,null,null,null,null,origin,null,null,null,null,0,0,false,123,false,false,false,false,false,false,false,0,0);
        void Stable(GameObject[] objects){CannibalRoleTracker.Reset();for(int i=0;i<6;i++)CannibalRoleTracker.Observe(F(objects),now+=200);}
        void Step(GameObject[] objects)=>CannibalRoleTracker.Observe(F(objects),now+=200);
        void Assert(bool condition,string error){if(!condition)throw new InvalidOperationException(error);}
        Stable([S(1,264,10),S(2,239,40),P(10)]);Step([S(1,264,10),S(2,239,40),P(10)]);
        Assert(!CannibalRoleTracker.IsHunter(S(1,264,10)),"Initial streamed totem assigned a role");
        Stable([S(1,264,10),S(2,239,40)]);Step([S(1,264,10),S(2,239,40),P(10.5f)]);
        Assert(CannibalRoleTracker.IsHunter(S(1,264,10))&&!CannibalRoleTracker.IsHunter(S(2,239,40)),"New totem did not identify its only nearby actor");
        var transferred=S(1,264,10)with{Id=146};Step([transferred,S(2,239,40),P(10.5f)]);
        Assert(CannibalRoleTracker.IsHunter(transferred)&&CannibalRoleTracker.IsHunterModel(264)&&!CannibalRoleTracker.IsHunterModel(146),"Disguise transferred the role to another roster class");
        Step([transferred with{PedVisible=false},S(2,239,40),P(10.5f)]);
        Step([S(2,239,40),P(10.5f)]);
        Step([transferred with{Position=origin+new Vector3(120,0,0),Distance=120},S(2,239,40),P(10.5f)]);
        Assert(CannibalRoleTracker.IsHunter(transferred),"Observed invisibility/teleport lost hunter identity");
        CannibalRoleTracker.Observe(F([])with{PlayerPosition=null},now+=200);
        Assert(CannibalRoleTracker.IsHunterModel(264),"Missing position cleared the current match");
        var reused=transferred with{PedGeneration=2};Step([reused,S(2,239,40),P(10.5f)]);
        Assert(!CannibalRoleTracker.IsHunter(reused),"Reused ped pool slot inherited the previous role");
        Assert(CannibalRoleTracker.IsHunterModel(264),"Roster forgot a confirmed hunter after ped pool reuse");
        var respawned=S(1,264,10)with{EntityAddress=77,PedGeneration=3};
        Assert(CannibalRoleTracker.IsHunter(respawned),"Respawned confirmed class lost the skeleton/marker role");
        var recreated=S(1,264,10)with{EntityAddress=77,PedGeneration=3};Step([recreated,S(2,239,40),P(10.5f)]);
        Step([recreated with{Id=52},S(2,239,40),P(10.5f)]);
        var wearingNewClass=recreated with{Id=52};
        Assert(CannibalRoleTracker.IsHunter(wearingNewClass)&&!CannibalRoleTracker.IsHunterModel(52),"Recreated hunter lost role on disguise or marked the disguise class");
        Stable([S(1,264,10),S(2,239,11)]);Step([S(1,264,10),S(2,239,11),P(10.5f)]);Assert(!CannibalRoleTracker.IsHunter(S(1,264,10)),"Ambiguous placement assigned a role");
        Stable([S(1,264,299)]);Step([S(1,264,299),P(299)]);Assert(!CannibalRoleTracker.IsHunter(S(1,264,10)),"Stream boundary assigned a role");
        Stable([S(1,264,10),S(2,239,40),S(3,52,80)]);Step([S(1,264,10),S(2,239,40),S(3,52,80),P(10),P(40),P(80)]);
        Assert(CannibalRoleTracker.IsHunter(S(1,264,10))&&CannibalRoleTracker.IsHunter(S(2,239,40))&&!CannibalRoleTracker.IsHunter(S(3,52,80)),"More than two hunters were assigned");
        CannibalRoleTracker.Observe(F([])with{PlayerPosition=new Vector3(0,0,0)},now+=200);
        Assert(!CannibalRoleTracker.IsHunter(S(1,264,10)),"Leaving the match retained roles");
        Stable([S(1,264,10)]);
        CannibalRoleTracker.ObserveLocalRole(1);
        CannibalRoleTracker.Observe(F([S(1,264,10)]) with{LocalPlayerAddress=9,LocalPlayerModel=890},now+=200);
        Assert(CannibalRoleTracker.LocalIsHunter&&CannibalRoleTracker.IsHunterModel(890),"Local bridge role was ignored");
        var siteMarkers=CannibalFuelSite.Markers(new Vector3(1000,-1860,2002)).ToArray();
        bool matches=CannibalFuelSite.Markers(origin).Count()==2&&siteMarkers.Length==3
            &&siteMarkers.Single(o=>o.Id==-300052).Position==CannibalFuelSite.Map2GeneratorPosition
            &&siteMarkers.Single(o=>o.Id==-300051).Position==CannibalFuelSite.Map2FuelPosition;
        Assert(matches,"Saved sites leaked to the other map");
        var digits=new CannibalCode();var digit=new GameObject(18063,origin+new Vector3(15,0,0),15,42,false);
        digits.Observe(F([digit]));digits.Observe(F([digit]));
        var remembered=digits.WithRememberedDigits(F([]));
        Assert(digits.Digits=="3"&&remembered.Length==1&&remembered[0].Position==digit.Position,"Streamed-out digit was lost or duplicated");
        Assert(digits.WithRememberedDigits(F([digit])).Length==1,"Live and remembered digit duplicated");
        digits.Reset();Assert(digits.WithRememberedDigits(F([])).Length==0,"Next match inherited digit positions");
        Console.WriteLine("PASS: placement baseline, ambiguity, stream boundary, two-role limit, disguise, visibility, teleport, pool reuse, match reset, local bridge role and saved sites");
        }finally{CannibalRoleTracker.Reset();CannibalRoleTracker.LogEvents=true;CannibalZone.ObserveArea(-1);}
    }
}
