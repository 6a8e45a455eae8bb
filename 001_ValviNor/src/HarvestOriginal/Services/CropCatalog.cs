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
