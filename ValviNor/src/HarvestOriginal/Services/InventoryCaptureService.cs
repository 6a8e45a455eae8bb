/*
 * Supplies inventory snapshots in two ways. InventoryObserver polls BridgeData.Inventory() every
 * second while enabled() is true. CaptureAsync returns a snapshot at once only when the bridge
 * state is fresh, and otherwise throws.
 */
namespace ValviNor.HarvestOriginal.Services;

public sealed class InventoryObserver
{
    public async Task RunAsync(Func<bool> enabled, Action<InventorySnapshot> receive, CancellationToken ct)
    {
        var last = default(DateTimeOffset);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (enabled())
                {
                    var value = BridgeData.Inventory();
                    // Only the timestamp is compared, so an unchanged reading is passed on once.
                    // Because last starts at default, the first snapshot always goes through.
                    if (value is not null && value.ObservedAt != last) { last = value.ObservedAt; receive(value); }
                }
                await Task.Delay(1000, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }
}

public sealed class InventoryCaptureService
{
    public event Action<string>? Progress;

    public Task<InventorySnapshot> CaptureAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!HarvestData.Allowed || !HarvestData.Shared.CharacterReady)
            throw new InvalidOperationException("Войдите персонажем в игру и повторите чтение.");
        var state = HarvestData.Shared.InventoryView;
        // A snapshot is accepted only when the view belongs to the current profile, is ready and
        // is under a second old. The snapshot may be at most one second older than the view.
        if (CefBridgeRuntime.Shared.TelemetryFresh && state?.Scope == HarvestData.Shared.Current.Id && state.Ready &&
            DateTimeOffset.UtcNow - state.At < TimeSpan.FromSeconds(1) &&
            BridgeData.Inventory() is { } inventory && inventory.ObservedAt >= state.At.AddSeconds(-1))
            return Task.FromResult(inventory);
        throw new InvalidOperationException("Полный инвентарь ещё не получен. Один раз откройте его в игре — дальнейшие изменения будут учитываться в фоне.");
    }
}
