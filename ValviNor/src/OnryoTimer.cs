/*
 * Turns a start time into progress and remaining whole seconds. The duration is cut by 5 s when
 * chasing, where progress falls from 1 and ends at null, or by 21 s otherwise.
 */
namespace ValviNor;

/// <summary>Estimates arena progress.</summary>
sealed record OnryoTimer(long StartedAt,long Duration,bool Chasing)
{
    internal (float progress,int seconds,bool chasing)? At(long now)
    {long elapsed=now-StartedAt,duration=Duration-(Chasing?5000:21000);
    if(duration<=0||elapsed<0||Chasing&&elapsed>=duration)return null;
    float raw=Math.Clamp((float) elapsed/duration,0f,1f);
    return(Chasing?1f-raw:raw,(int)Math.Ceiling(Math.Max(0,duration-elapsed)/1000.0),Chasing);}
}
