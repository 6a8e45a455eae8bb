namespace ValviNor.HarvestOriginal.Services;

public sealed class CropRule
{
    public decimal BuyPrice { get; set; }
    public decimal SalePrice { get; set; }
    public bool Enabled { get; set; } = true;
}

public sealed record CropDefinition(string Id, string Name)
{
    /// <summary>
    /// The file name must equal the crop id.
    /// </summary>
    public string ImagePath => $"pack://application:,,,/Assets/Images/Vegetables/{Id}.png";
}

/// <summary>Культуры урожая: ids и названия HarvestData, каждая один раз.</summary>
public static class CropCatalog
{
    public static IReadOnlyList<CropDefinition> All { get; } = HarvestData.Ids.Select((id, i) => new CropDefinition(id, HarvestData.Names[i])).DistinctBy(x => x.Id).ToArray();

    /// <summary>Throws ArgumentException on an unknown crop id, a missing rule or a price outside 0..PriceMath.Maximum.</summary>
    public static void Validate(IReadOnlyDictionary<string, CropRule> rules)
    {
        foreach (var (id, rule) in rules)
        {
            if (All.All(x => x.Id != id)) throw new ArgumentException($"Неизвестная культура: {id}.");
            if (rule is null) throw new ArgumentException($"Нет правила для культуры «{HarvestData.Name(id)}».");
            PriceMath.Currency(rule.BuyPrice);
            PriceMath.Currency(rule.SalePrice);
        }
    }
}
