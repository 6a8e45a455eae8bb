namespace ValviNor;

/// <summary>
/// The settings → bridge sync: what the CEF bridge and the module stores take from the settings and the
/// licence. The frame loop applies it once a second, so a licence bound or lost reaches the bridge.
/// </summary>
internal static class BridgeSettings
{
    /// <summary>
    /// Without a licence every licensed part is off: the code-lock and reaction helpers need the module,
    /// the session automation the session module, fishing, mining and harvest their own modules. Only
    /// when a value changed does the bridge write its options (OptionsChanged, which also stops a worker
    /// nothing needs any more).
    /// </summary>
    internal static void Apply(Settings settings, LicenseClient? license, CefBridgeRuntime bridge)
    {
        bool module = license?.HasModuleAccess == true, session = license?.HasSessionAccess == true, fishing = license?.HasFishingAccess == true;
        bool changed = false;
        void Set<T>(ref T field, T value) { if (EqualityComparer<T>.Default.Equals(field, value)) return; field = value; changed = true; }
        Set(ref bridge.PinEnabled, module);
        Set(ref bridge.ReactionEnabled, module);
        Set(ref bridge.FishingAccess, fishing);
        Set(ref bridge.FishingBoatMode, settings.FishingBoatMode);
        Set(ref bridge.AutoSpawnEnabled, session && settings.AutoSpawnEnabled);
        Set(ref bridge.AutoSpawnDelay, settings.AutoSpawnDelay);
        Set(ref bridge.AutoSpawnPoint, settings.AutoSpawnPoint);
        Set(ref bridge.AutoPasswordEnabled, session && settings.AutoPasswordEnabled);
        Set(ref bridge.AutoPasswordSecret, settings.AutoPasswordSecret);
        Set(ref bridge.AutoReconnectEnabled, session && settings.AutoReconnectEnabled);
        Set(ref HarvestData.Allowed, license?.HasHarvestAccess == true);
        Set(ref MiningTelemetry.Shared.Enabled, license?.HasMiningAccess == true);
        FishingStatistics.BoatMode = settings.FishingBoatMode;
        FishingStatistics.CollectionEnabled = fishing;
        if (changed) bridge.OptionsChanged();
    }
}
