namespace ValviNor;

/// <summary>Build-time switch: true only when the DEVELOPER symbol is defined (e.g. -p:DefineConstants=DEVELOPER); a normal build is false.</summary>
internal static class BuildProfile
{
#if DEVELOPER
    internal const bool IsDeveloper = true;
#else
    internal const bool IsDeveloper = false;
#endif
}
