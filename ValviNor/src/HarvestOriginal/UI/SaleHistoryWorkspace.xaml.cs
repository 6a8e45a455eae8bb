/*
 * SaleHistoryWorkspace shows the sale history of one profile. LoadProfile filters the store's
 * records by profile, by period or exact day, and by crop. It turns them into hourly groups
 * through SaleGrouping, sorts the groups and fills the table, the empty notice, the profit totals
 * and the summary. The filter handlers and a one-minute timer rerun LoadProfile with the last
 * store and owner. The changingFilters flag stops programmatic control resets from triggering
 * reloads partway through.
 */
using System.Windows;
using System.Windows.Controls;
using ValviNor.HarvestOriginal.Services;

namespace ValviNor.HarvestOriginal.UI;

/// <summary>База продаж: история и фильтры.</summary>
public partial class SaleHistoryWorkspace : UserControl
{
    private SaleHistoryStore? history;
    private bool changingFilters;
    private readonly System.Windows.Threading.DispatcherTimer refresh = new() { Interval = TimeSpan.FromMinutes(1) };
    private string owner = "";

    public SaleHistoryWorkspace()
    {
        InitializeComponent();
        // The leading entry with an empty Id means all crops. Index 0 selects it.
        CropFilter.ItemsSource = new[] { new CropDefinition("", "Все культуры") }.Concat(CropCatalog.All).ToList();
        CropFilter.SelectedIndex = 0;
        SaleDate.DisplayDateEnd = DateTime.Today;
        // Does nothing until LoadProfile has run once and set the history.
        refresh.Tick += (_, _) => { if (history != null) LoadProfile(history, owner); };
        Loaded += (_, _) => refresh.Start();
        Unloaded += (_, _) => refresh.Stop();
    }

    public void LoadProfile(SaleHistoryStore store, string profileId)
    {
        // Filters reset only when switching to another profile, so timer refreshes keep the user's
        // choices.
        if (owner != profileId)
        {
            // Suppresses the SelectionChanged handlers so each reset does not start its own
            // reload.
            changingFilters = true;
            PeriodFilter.SelectedIndex = 0;
            CropFilter.SelectedIndex = 0;
            SortFilter.SelectedIndex = 0;
            SaleDate.SelectedDate = null;
            changingFilters = false;
        }
        history = store;
        owner = profileId;
        var all = store.Records.Where(r => r.ProfileId == profileId).OrderByDescending(r => r.SoldAt).ToList();
        var now = DateTime.Now;
        // Index 2 starts at midnight six days back, covering seven calendar days including today.
        // Index 3 covers thirty days. Any other index applies no lower bound.
        var from = PeriodFilter.SelectedIndex switch { 1 => now.Date, 2 => now.Date.AddDays(-6), 3 => now.Date.AddDays(-29), _ => DateTime.MinValue };
        var crop = (CropFilter.SelectedItem as CropDefinition)?.Id ?? "";
        bool Allowed(DateTime time, string id)
        {
            if (crop.Length != 0 && crop != id) return false;
            // A picked calendar day overrides the period filter entirely.
            return SaleDate.SelectedDate is { } selected
                ? time.Date == selected.Date                    // выбранный календарный день
                : time >= from;                                 // Сегодня / Неделя / Месяц / Всё
        }
        // Individual records drive the empty notice and the summary. The table shows groups built
        // from all records and filtered by their hour.
        var filtered = all.Where(r => Allowed(r.SoldAt.LocalDateTime, r.CropId)).ToList();
        var groups = SaleGrouping.Group(all, TimeZoneInfo.Local).Where(g => Allowed(g.Hour, g.CropId));
        // The default sort shows the newest hour first, with ties broken by the latest sale.
        Table.ItemsSource = SortFilter.SelectedIndex switch
        {
            1 => groups.OrderBy(g => g.Hour).ThenBy(g => g.CropId).ToList(),
            2 => groups.OrderByDescending(g => g.UnitPrice).ThenByDescending(g => g.Hour).ToList(),
            3 => groups.OrderByDescending(g => g.KnownProfit).ThenByDescending(g => g.Hour).ToList(),
            _ => groups.OrderByDescending(g => g.Hour).ThenByDescending(g => g.LastSale).ToList()
        };
        EmptyResults.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The totals use all of the profile's records, independent of the filters.
        var profit = ProfitTotals.Calculate(all, profileId, DateTimeOffset.Now, TimeZoneInfo.Local);
        TodayProfit.Text = profit.Today.ToString("N0");
        MonthProfit.Text = profit.Month.ToString("N0");
        AllProfit.Text = profit.AllTime.ToString("N0");
        // A store warning replaces the summary. Records without a profit add 0 to the profit sum
        // and are counted separately.
        Summary.Text = store.Warning ?? (all.Count == 0
            ? "У этого персонажа пока нет подтверждённых продаж."
            : $"По фильтру: {filtered.Count:N0} продаж · {filtered.Sum(r => r.Quantity):N0} шт. · Чистая прибыль: {filtered.Sum(r => r.Profit ?? 0):N0} руб. · Без цены скупа: {filtered.Count(r => r.Profit == null):N0}.");
    }

    private void Filters_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!changingFilters && history != null) LoadProfile(history, owner);
    }

    private void PeriodFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the day is needed because a picked day would otherwise override the new period.
        if (changingFilters || history == null) return;
        changingFilters = true;
        SaleDate.SelectedDate = null;      // «Сегодня/Неделя/Месяц/Всё» — период, а не календарь
        changingFilters = false;
        LoadProfile(history, owner);
    }

    private void ResetFilters_Click(object sender, RoutedEventArgs e)
    {
        // All controls are reset under the guard, followed by a single reload.
        changingFilters = true;
        PeriodFilter.SelectedIndex = 0;
        CropFilter.SelectedIndex = 0;
        SortFilter.SelectedIndex = 0;
        SaleDate.SelectedDate = null;
        changingFilters = false;
        if (history != null) LoadProfile(history, owner);
    }
}
