/*
 * Holds one sale of a crop and derives values for display: revenue, profit against the buy price,
 * and the text, colours and image path that show them.
 */
namespace ValviNor.HarvestOriginal.Services;

public sealed record SaleRecord(
    string Id,
    string ProfileId,
    string CropId,
    DateTimeOffset SoldAt,
    int Quantity,
    decimal UnitPrice,
    decimal? BuyPrice)
{
    public string Name => PriceHistoryStore.Name(CropId);
    public string TimeText => SoldAt.LocalDateTime.ToString("dd.MM.yyyy HH:mm:ss");
    public decimal Revenue => Quantity * UnitPrice;
    /// <summary>
    /// Null without a buy price; 10 units sold at 120 and bought at 100 give 200.
    /// </summary>
    public decimal? Profit => BuyPrice is { } buy ? Quantity * (UnitPrice - buy) : null;
    public string ProfitText => Profit is { } value ? value.ToString("N0") : "Нет цены скупа";
    public string SignedProfit => Profit is { } value
        ? (value >= 0 ? "+" : "") + value.ToString("N0")
        : "Нет данных";
    /// <summary>
    /// A loss gets one colour, zero or a gain another, and a missing buy price a third;
    /// ProfitBackground uses the same three cases.
    /// </summary>
    public string ProfitColor => Profit is { } value
        ? value < 0 ? "#F87171" : "#36D6A3"
        : "#9299AD";
    public string ProfitBackground => Profit is { } value
        ? value < 0 ? "#35202A" : "#14362E"
        : "#202636";
    public string ImagePath => $"pack://application:,,,/Assets/Images/Vegetables/{CropId}.png";
}
