namespace ValviNor;

/// <summary>
/// The settings → bridge sync: what the CEF bridge and the module stores take from the settings and the
/// licence. The frame loop applies it once a second, so a licence bound or lost reaches the bridge.
/// </summary>
internal static class BridgeSettings
{
    /// <summary>
    /// Without a licence every licensed part is off: the code-lock and reaction helpers need the module,
    /// the session automation the session module, fishing, mining and harvest their own modules. The
    /// bridge then writes its options (OptionsChanged).
    /// </summary>
    internal static void Apply(Settings settings, LicenseClient? license, CefBridgeRuntime bridge)
    {
        bool module = license?.HasModuleAccess == true, session = license?.HasSessionAccess == true, fishing = license?.HasFishingAccess == true;
        bridge.PinEnabled = bridge.ReactionEnabled = module;
        bridge.FishingAccess = fishing;
        bridge.FishingBoatMode = FishingStatistics.BoatMode = settings.FishingBoatMode;
        FishingStatistics.CollectionEnabled = fishing;
        bridge.AutoSpawnEnabled = session && settings.AutoSpawnEnabled;
        bridge.AutoSpawnDelay = settings.AutoSpawnDelay;
        bridge.AutoSpawnPoint = settings.AutoSpawnPoint;
        bridge.AutoPasswordEnabled = session && settings.AutoPasswordEnabled;
        bridge.AutoPasswordSecret = settings.AutoPasswordSecret;
        bridge.AutoReconnectEnabled = session && settings.AutoReconnectEnabled;
        HarvestData.Allowed = license?.HasHarvestAccess == true;
        MiningTelemetry.Shared.Enabled = license?.HasMiningAccess == true;
        bridge.OptionsChanged();
    }
}
