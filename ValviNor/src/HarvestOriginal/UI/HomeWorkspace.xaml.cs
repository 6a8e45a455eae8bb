/*
 * Fills the home dashboard for the active profile: today's profit, sale count and volume,
 * inventory totals, the on or off state of auto-sell and sale preparation, and the first three
 * sale groups. RefreshHome reads the profile and sale history stores anew on each call, from the
 * constructor and from Refresh. Buttons raise Navigate with a page index for the host to switch
 * pages.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ValviNor.HarvestOriginal.Services;

namespace ValviNor.HarvestOriginal.UI;

public partial class HomeWorkspace : UserControl
{
    /// <summary>
    /// Carries a page index: 0 from Harvest, 4 from Journal, others from HomeNavigate_Click.
    /// </summary>
    public event Action<int>? Navigate;
    private readonly ProfileStore profiles = new();
    private readonly SaleHistoryStore saleHistory = new();
    private readonly DispatcherTimer homeRefresh = new() { Interval = TimeSpan.FromMinutes(1) };
    public HomeWorkspace()
    {
        InitializeComponent();
        RefreshHome();
    }
    public void Refresh() => RefreshHome();
    private void Harvest_Click(object sender, RoutedEventArgs e) => Navigate?.Invoke(0);
    private void Journal_Click(object sender, RoutedEventArgs e) => Navigate?.Invoke(4);
    private void RefreshHome()
    {
        // Returns early when the named elements are not yet created.
        if (profiles is null || HomeProfit is null) return;
        HarvestProfile profile = profiles.Active;
        DateTimeOffset now = DateTimeOffset.Now;
        // Keeps only the active profile's records and drops any dated after now.
        List<SaleRecord> sales = (saleHistory?.Records.Where(r => r.ProfileId == profile.Id && r.SoldAt <= now) ?? Enumerable.Empty<SaleRecord>()).ToList();
        // Compares local calendar dates, so a sale late yesterday local time is not counted today.
        List<SaleRecord> today = sales.Where(r => r.SoldAt.LocalDateTime.Date == now.LocalDateTime.Date).ToList();
        HomeDate.Text = now.ToString("dddd, d MMMM", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " · " + profile.Name;
        // Records without Profit count as 0; the tooltip below says so when any exist.
        decimal profit = today.Sum(r => r.Profit ?? 0);
        HomeProfit.Text = profit.ToString("N0");
        // Zero profit uses the success brush; only a negative total shows the error brush.
        HomeProfit.Foreground = (Brush)FindResource(profit < 0 ? "ErrorBrush" : "SuccessBrush");
        HomeSales.Text = today.Count.ToString("N0");
        HomeVolume.Text = $"Продано {today.Sum(r => r.Quantity):N0} шт.";
        HomeProfit.ToolTip = today.Any(r => r.Profit is null) ? "Операции без цены скупа не включены в прибыль." : "Выручка за вычетом цены скупа.";
        SavedInventory? inventory = profile.Settings.Inventory;
        InventoryTotal.Text = inventory is null ? "—" : $"{inventory.Crops.Values.Sum():N0} шт.";
        // Counts only crops with a positive quantity, while the total above sums every entry.
        InventoryHomeStatus.Text = inventory is null ? "Откройте инвентарь в игре" : $"Культур в наличии: {inventory.Crops.Count(c => c.Value > 0)}";
        HomeAutomation.Text = profile.Settings.AutoSellRequested ? "Включён" : "Выключен";
        HomeSaleMode.Text = profile.Settings.PrepareSaleQuantity ? "Включена" : "Выключена";
        HomeAutomation.Foreground = (Brush)FindResource(profile.Settings.AutoSellRequested ? "SuccessBrush" : "MutedBrush");
        HomeSaleMode.Foreground = (Brush)FindResource(profile.Settings.PrepareSaleQuantity ? "SuccessBrush" : "MutedBrush");
        HomeParameters.Text = $"До {profile.Settings.SaleBatchMaximum} шт. за раз · пауза {profile.Settings.SaleCooldownMilliseconds:N0} мс";
        // Groups by the local time zone and keeps the first three groups SaleGrouping returns.
        var groups = SaleGrouping.Group(sales, TimeZoneInfo.Local).Take(3).ToList();
        // Projects each group with a Details line of day.month, hour:00, quantity and operation
        // count.
        HomeRecent.ItemsSource = groups.Select(g => new
        {
            g.Name,
            g.ImagePath,
            g.SignedProfit,
            g.ProfitColor,
            g.ProfitBackground,
            Details = $"{g.Hour:dd.MM HH}:00 · {g.Quantity:N0} шт. · {g.Operations} продаж"
        }).ToList();
        // The placeholder appears only when there are no groups.
        HomeNoSales.Visibility = groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    private void HomeNavigate_Click(object sender, RoutedEventArgs e)
    {
        // Button tags 1, 2 and 6 map to page indices 0 (crops), 2 (inventory) and 1 (functions). Any
        // other number passes through unchanged.
        if (sender is Button { Tag: string tag } && int.TryParse(tag, out int page))
            Navigate?.Invoke(page switch { 1 => 0, 2 => 2, 6 => 1, _ => page });
    }
}
