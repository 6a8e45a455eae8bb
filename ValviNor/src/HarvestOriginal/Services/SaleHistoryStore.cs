/*
 * Maps bridge history to sale records and inventory snapshots. History keeps entries from the
 * current account's server: price entries from anyone, and other kinds only when the owner matches
 * the nickname case-insensitively. With no account, it is empty. It is rebuilt on every access.
 */
namespace ValviNor.HarvestOriginal.Services;

public sealed class SaleHistoryStore
{
    public string? Warning => null;
    /// <summary>
    /// Each sale is tagged with the current profile id. An absent or non-numeric cost becomes null.
    /// </summary>
    public IReadOnlyList<SaleRecord> Records => BridgeData.History.Where(x => x.Kind == "sale")
        .Select(x => new SaleRecord(
            x.Id,
            HarvestData.Shared.Current.Id,
            x.Data.GetProperty("crop").GetString()!,
            x.At,
                x.Data.GetProperty("quantity").GetInt32(),
                x.Data.GetProperty("price").GetDecimal(),
                x.Data.TryGetProperty("cost", out var cost) && cost.ValueKind == System.Text.Json.JsonValueKind.Number ? cost.GetDecimal() : null))
            .ToArray();
}

public sealed record InventoryCrop(string Id, long Quantity)
{
    /// <summary>
    /// Single throws for an id that is not in CropCatalog.All.
    /// </summary>
    public string Name => CropCatalog.All.Single(x => x.Id == Id).Name;
    public string ImagePath => CropCatalog.All.Single(x => x.Id == Id).ImagePath;
    public string QuantityText => $"{Quantity:N0} шт.";
}

public sealed record InventorySnapshot(
    DateTimeOffset ObservedAt,
    int Slots,
    int Pages,
    IReadOnlyList<InventoryCrop> Crops)
{
    public long Total => Crops.Sum(x => x.Quantity);
}

static class BridgeData
{
    internal static HarvestData.Entry[] History => HarvestData.Shared.History
        .Where(x => GameAccounts.Current is { } a && x.Server == a.Server && (x.Kind == "price" || x.Owner.Equals(a.Nickname, StringComparison.OrdinalIgnoreCase)))
        .ToArray();

    internal static InventorySnapshot? Inventory()
    {
        // Only the first inventory entry, in history order, is used.
        var inventory = History.FirstOrDefault(x => x.Kind == "inventory");
        if (inventory is null) return null;
        // ObservedAt is the later of the shared last-observed time and the entry time. Crops with
        // counts of zero or less are dropped.
        return new InventorySnapshot(
            HarvestData.Shared.LastInventoryObservedAt > inventory.At ? HarvestData.Shared.LastInventoryObservedAt : inventory.At,
            HarvestData.Shared.InventorySlots,
            HarvestData.Shared.InventoryPages,
            inventory.Data.GetProperty("crops").EnumerateObject().Where(x => x.Value.GetInt64() > 0)
                .Select(x => new InventoryCrop(x.Name, x.Value.GetInt64())).ToArray());
    }
}
