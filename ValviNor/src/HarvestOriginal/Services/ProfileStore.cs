/*
 * ProfileStore turns the current HarvestData profile and the BridgeData inventory into a
 * HarvestProfile snapshot, building a new one on every read of Active. It maps stored fields to
 * settings names: Cost becomes BuyPrice and Minimum becomes SalePrice. UpdateSettings hands a
 * fresh snapshot to the caller's delegate and validates the crops. It then copies only each crop
 * rule's enabled flag and two prices back into HarvestData and saves. Changes to any other setting
 * in the snapshot are not written back.
 */
namespace ValviNor.HarvestOriginal.Services;

public sealed record SavedInventory(Dictionary<string, long> Crops);

public sealed class ProfileSettings
{
    public Dictionary<string, CropRule> Crops { get; set; } = [];
    public SavedInventory? Inventory { get; set; }
    public bool AutoSellRequested { get; set; }
    public bool PrepareSaleQuantity { get; set; }
    public int SaleBatchMaximum { get; set; }
    public int SaleCooldownMilliseconds { get; set; }
}

public sealed class HarvestProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public ProfileSettings Settings { get; set; } = new();
}

/// <summary>Живая обёртка активного профиля: читает его из HarvestData и сохраняет правила культур обратно.</summary>
public sealed class ProfileStore
{
    /// <summary>
    /// Captured once, when the store is constructed. UpdateSettings refuses to write once the
    /// current profile Id differs, so a new store is needed after a switch.
    /// </summary>
    private readonly string boundScope = HarvestData.Shared.Current.Id;

    public bool IsReadOnly => !HarvestData.Shared.CharacterReady;

    public string? Warning => null;

    public HarvestProfile Active
    {
        get
        {
            // Each get builds new objects, so edits to the returned profile stay local unless they
            // go through UpdateSettings.
            var active = HarvestData.Shared.Current;
            var bridge = BridgeData.Inventory();
            return new HarvestProfile
            {
                Id = active.Id,
                Name = active.Name,
                Settings = new ProfileSettings
                {
                    Inventory = bridge != null ? new SavedInventory(bridge.Crops.ToDictionary(x => x.Id, x => x.Quantity)) : null,
                    AutoSellRequested = active.Enabled && active.Select,
                    PrepareSaleQuantity = active.Enabled && active.Confirm,
                    SaleBatchMaximum = active.Batch,
                    SaleCooldownMilliseconds = active.Cooldown,
                    Crops = active.Rules.ToDictionary(x => x.Key, x => new CropRule
                    {
                        Enabled = x.Value.Enabled, BuyPrice = x.Value.Cost, SalePrice = x.Value.Minimum
                    })
                }
            };
        }
    }
    public void UpdateSettings(Action<ProfileSettings> update)
    {
        if (boundScope != HarvestData.Shared.Current.Id)
            throw new InvalidOperationException("Персонаж или сервер изменился. Настройки не применены.");
        // A fresh copy of the settings, so the delegate never edits HarvestData directly.
        var settings = Active.Settings;
        update(settings);
        // Runs before any rule is copied, so a failure raised here leaves the stored rules
        // unchanged.
        CropCatalog.Validate(settings.Crops);
        foreach (var (id, rule) in settings.Crops)
        {
            var target = HarvestData.Shared.Current.Rules[id];
            target.Enabled = rule.Enabled; target.Cost = rule.BuyPrice; target.Minimum = rule.SalePrice;
        }
        // One save after every rule has been copied, rather than one per crop.
        HarvestData.Shared.Save();
    }
}

public sealed record PurchasePrice(string Id, decimal Market);
