/*
 * A WPF user control that charts price history for one crop under the current server profile, lets
 * the user try a sale threshold, and reports how often observed prices reached it. LoadProfile
 * stores the history, settings and crop, then calls Render. Render filters observations by
 * profile, then by period or a picked day, then by crop, refreshes the labels and slider bounds,
 * and calls SetThreshold. SetThreshold clamps the value and pushes samples to the Timeline and
 * Frequency children. The shared updating flag stops programmatic slider and text changes from
 * re-entering SetThreshold.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ValviNor.HarvestOriginal.Services;

namespace ValviNor.HarvestOriginal.UI;

[SuppressMessage("Design", "CA1515:Consider making public types internal", Justification = "XAML partial class requires RuntimeAnalysisSchema code generation.")]
public partial class PriceAnalyticsWorkspace : UserControl
{
    public string SelectedCropId => cropId;
    public int SelectedSampleCount => samples.Count;
    private PriceHistoryStore? store;
    /// <summary>
    /// profileId is the server-based key built from the current game account. characterScope keeps
    /// the id passed to LoadProfile.
    /// </summary>
    private string profileId = "", cropId = "", characterScope = "";
    private ProfileSettings settings = new();
    private IReadOnlyList<PriceObservation> samples = [];
    /// <summary>
    /// True while code writes slider bounds or value, so the resulting change events are ignored by
    /// Slider_Changed and SetThreshold.
    /// </summary>
    private bool updating;
    /// <summary>
    /// lowest and highest come from all of the selected crop's history in this profile, not just
    /// the visible period. The threshold is clamped to this range.
    /// </summary>
    private decimal threshold, lowest, highest;
    /// <summary>
    /// When set, it replaces the Period filter with one local calendar day.
    /// </summary>
    private DateTime? selectedDay;
    public PriceAnalyticsWorkspace()
    {
        InitializeComponent();
        Frequency.ThresholdSelected += SetThreshold;
        Timeline.DaySelected += OpenDay;
        DayPicker.DisplayDateEnd = DateTime.Today;
    }
    public void LoadProfile(PriceHistoryStore history, string id, ProfileSettings? profileSettings = null)
    {
        // Computed before the fields below are overwritten, so it compares both the passed id and
        // the server key against the previous load.
        var scopeChanged = characterScope != id || profileId != $"server:{GameAccounts.Current?.Server}";
        characterScope = id;
        store = history;
        profileId = $"server:{GameAccounts.Current?.Server}";
        settings = profileSettings ?? new();
        var profileObservations = store.Observations.Where(o => o.ProfileId == profileId && o.CropId != "apples").ToList();
        // The crop is only re-chosen on first load or a scope change. It picks the crop with the
        // most observations, and falls back to "tomatoes" if there are none.
        if (this.cropId.Length == 0 || scopeChanged)
            cropId = profileObservations.GroupBy(o => o.CropId).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "tomatoes";
        // The threshold resets on a scope change or when nothing was shown before, so a plain
        // reload keeps the user's trial value.
        Render(scopeChanged || samples.Count == 0);
    }
    private void Render(bool resetThreshold)
    {
        // Period may still be null while InitializeComponent is running, and selection events can
        // already fire then.
        if (store is null || Period is null) return;
        var raw = store.Observations.Where(o => o.ProfileId == profileId && o.CropId != "apples").ToList();
        // Index 0 floors the current UTC time to the hour and goes back 23 hours. For example, at
        // 14:37 UTC it starts from 15:00 UTC the previous day, giving 24 hourly slots. Index 1
        // covers today plus 6 earlier local days, index 2 covers 30 days, and any other index has
        // no lower bound.
        var from = Period.SelectedIndex switch
        {
            0 => new DateTimeOffset(DateTimeOffset.UtcNow.UtcDateTime.Date.AddHours(DateTimeOffset.UtcNow.UtcDateTime.Hour), TimeSpan.Zero).AddHours(-23),
            1 => new DateTimeOffset(DateTime.Today.AddDays(-6)), 2 => new DateTimeOffset(DateTime.Today.AddDays(-29)), _ => DateTimeOffset.MinValue
        };
        // A picked day matches by the local date of each UTC hour, so its hours can span two UTC
        // dates.
        var scope = selectedDay is { } day ? raw.Where(o => o.HourUtc.LocalDateTime.Date == day.Date).ToList() : raw.Where(o => o.HourUtc >= from).ToList();
        DayCaption.Text = selectedDay is { } picked ? $"Цены за {picked:dd.MM.yyyy} · 00:00–23:00" : "Выберите дату или нажмите на день в графике";
        BackToPeriod.Visibility = selectedDay is { } ? Visibility.Visible : Visibility.Collapsed;
        // All-time history for the crop, ignoring period and day. It drives the slider range and
        // whether input is enabled.
        IReadOnlyList<PriceObservation> all = raw.Where(o => o.CropId == cropId).ToList();
        lowest = all.Count == 0 ? 0 : all.Min(o => o.Price);
        highest = all.Count == 0 ? 0 : all.Max(o => o.Price);
        samples = scope.Where(o => o.CropId == cropId).OrderBy(o => o.HourUtc).ToList();
        CropButtons.ItemsSource = CropCatalog.All.Select(c => new { c.Id, c.Name, c.ImagePath, Selected = c.Id == cropId }).ToList();
        CropTitle.Text = PriceHistoryStore.Name(cropId);
        Status.Text = store.CurrentLevel is >= 1 and <= 30 ? $"{store.LevelCaption} · Автоматически по навыку текущего персонажа. Максимум за час, без сниженных цен." : "Навык фермера ещё не определён. Откройте навыки работ в игре; сохранённое значение также восстанавливается из БД.";
        RangeSummary.Text = samples.Count == 0 ? "Для выбранного периода данных пока нет. Откройте список урожая в игре." : $"{samples.Count} наблюдавшихся часов · Мин. {PriceMath.FormatCurrency(samples.Min(o => o.Price))} ₽ · Медиана {PriceMath.FormatCurrency(decimal.Round(PriceDistribution.Median(samples)))} ₽ · Макс. {PriceMath.FormatCurrency(samples.Max(o => o.Price))} ₽";
        decimal saved = settings.Crops.GetValueOrDefault(cropId)?.SalePrice ?? 0;
        SavedMinimum.Text = saved > 0 ? $"Ваш порог: {PriceMath.FormatCurrency(saved)} ₽" : "Ваш порог не задан";
        Threshold.IsEnabled = ApplyThreshold.IsEnabled = all.Count > 0;
        ThresholdSlider.IsEnabled = all.Count > 0 && lowest < highest;
        // A saved sale price wins. Otherwise the rounded median of the visible samples is used.
        if (resetThreshold) threshold = saved > 0 ? saved : decimal.Round(PriceDistribution.Median(samples));
        updating = true;
        // Minimum is dropped to 0 first because RangeBase coerces Maximum up to the current
        // Minimum. Moving from a 200–500 crop to a 50–120 crop would otherwise leave Maximum at
        // 200.
        ThresholdSlider.Minimum = 0; ThresholdSlider.Maximum = (double)highest; ThresholdSlider.Minimum = (double)lowest; ThresholdSlider.TickFrequency = 1;
        ThresholdSlider.IsSnapToTickEnabled = true;
        ThresholdRange.Text = all.Count == 0 ? "Нет истории цен этой культуры." : $"За всё время: {PriceMath.FormatCurrency(lowest)} ₽ — {PriceMath.FormatCurrency(highest)} ₽";
        // updating must be cleared before SetThreshold, which returns early while the flag is set.
        ReplaceCurrency(ThresholdRange); updating = false; SetThreshold(threshold);
        ReplaceCurrency(RangeSummary); ReplaceCurrency(SavedMinimum);
    }
    private void SetThreshold(decimal value)
    {
        if (Threshold is null || updating) return;
        // Rounds, then clamps. For example, 123.6 in a 100–120 range rounds to 124 and is clamped
        // to 120.
        threshold = Math.Clamp(decimal.Round(value), lowest, highest);
        updating = true; ThresholdSlider.Value = (double)threshold; Threshold.Text = PriceMath.FormatCurrency(threshold);
        var buyPrice = settings.Crops.GetValueOrDefault(cropId)?.BuyPrice ?? 0;
        PurchasePrice.Text = PriceMath.FormatCurrency(buyPrice);
        var benefit = PriceMath.Difference(buyPrice, threshold);
        ThresholdBenefit.Text = benefit is { } percent ? $"{(percent > 0 ? "+" : "")}{percent:0.##} %" : "—";
        // A negative benefit uses the error brush, a positive one the success brush, and zero or
        // no value the muted brush.
        ThresholdBenefit.Foreground = (Brush)FindResource(benefit is < 0 ? "ErrorBrush" : benefit is > 0 ? "SuccessBrush" : "MutedBrush");
        ThresholdBenefit.ToolTip = buyPrice > 0 ? "(Пробный порог − цена скупа) / цена скупа × 100" : "Укажите цену скупа во вкладке «Урожай», чтобы рассчитать выгоду.";
        updating = false; Timeline.SetData(samples, threshold, Period.SelectedIndex, selectedDay); Frequency.SetData(samples, threshold);
        var hits = samples.Count(o => o.Price >= threshold);
        // P0 percent format. For example, 18 hits in 24 hours shows 75 %.
        Coverage.Text = samples.Count == 0 ? "Нет данных" : $"{(decimal)hits / samples.Count:P0} часов";
        CoverageDetail.Text = samples.Count == 0 ? "Нужно накопить историю обычных цен." : $"В {hits} из {samples.Count} наблюдавшихся часов цена была от {PriceMath.FormatCurrency(threshold)} ₽ и выше.";
        // Picks the band holding the most hours. Ties go to the band with the lower bound.
        var band = PriceDistribution.Bands(samples, threshold).OrderByDescending(b => b.Count).ThenBy(b => b.Lower).FirstOrDefault();
        PopularBand.Text = band is null ? "" : $"Чаще всего: {PriceMath.FormatCurrency(band.Lower)}–{PriceMath.FormatCurrency(band.Upper)} ₽ · {band.Count} ч.";
        ReplaceCurrency(CoverageDetail); ReplaceCurrency(PopularBand);
    }
    private static void ReplaceCurrency(TextBlock label)
    {
        // Each ₽ in the text is replaced by an inline image. "Мин. 100 ₽ · Макс. 200 ₽" splits
        // into three pieces with two images between them. Text without the sign is left as plain
        // Text.
        var parts = label.Text.Split('₽');
        if (parts.Length == 1) return;
        label.Inlines.Clear();
        for (var i = 0; i < parts.Length; i++)
        {
            label.Inlines.Add(new Run(parts[i]));
            if (i < parts.Length - 1) label.Inlines.Add(new InlineUIContainer(new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Brand/ruble.png")), Width = 13, Height = 13, Margin = new Thickness(1, 0, 2, 0) }) { BaselineAlignment = BaselineAlignment.Center });
        }
    }
    /// <summary>
    /// Switching crop always resets the threshold to that crop's saved or median value.
    /// </summary>
    private void Crop_Click(object sender, RoutedEventArgs e) { if (sender is ToggleButton { Tag: string id }) { cropId = id; Render(true); } }
    public event Action<string, string, decimal>? ApplyRequested;
    private void ApplyThreshold_Click(object sender, RoutedEventArgs e)
    {
        // Parse or currency errors come as ArgumentException and are shown in the status line. The
        // event receives the parsed value, while the displayed threshold is the clamped one.
        try { var value = PriceMath.Currency(PriceMath.Parse(Threshold.Text)); SetThreshold(value); ApplyRequested?.Invoke(HarvestData.Shared.Current.Id, cropId, value); } catch (ArgumentException ex) { Status.Text = ex.Message; }
    }
    public void ShowApplyResult(string message) => Status.Text = message;
    private void OpenDay(DateTime day)
    {
        selectedDay = day.Date;
        // Setting SelectedDate raises Day_Changed, which also renders. The comparison skips that
        // when the date is unchanged.
        if (DayPicker.SelectedDate != selectedDay) DayPicker.SelectedDate = selectedDay;
        Render(false);
    }
    private void Day_Changed(object sender, SelectionChangedEventArgs e) { if (!IsInitialized) return; selectedDay = DayPicker.SelectedDate?.Date; Render(false); }
    private void BackToPeriod_Click(object sender, RoutedEventArgs e) { selectedDay = null; DayPicker.SelectedDate = null; Render(false); }
    /// <summary>
    /// Changing the period drops any picked day so that the period filter applies again.
    /// </summary>
    private void Period_Changed(object sender, SelectionChangedEventArgs e) { if (!IsInitialized) return; selectedDay = null; DayPicker.SelectedDate = null; Render(false); }
    private void Slider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { if (!updating && IsInitialized) SetThreshold((decimal)e.NewValue); }
    /// <summary>
    /// Invalid text restores the current threshold, which rewrites the box with the last good
    /// value.
    /// </summary>
    private void Threshold_Changed(object sender, RoutedEventArgs e) { try { SetThreshold(PriceMath.Currency(PriceMath.Parse(Threshold.Text))); } catch (ArgumentException) { SetThreshold(threshold); } }
    /// <summary>
    /// Enter commits the typed text like Threshold_Changed does, and is marked handled so it goes
    /// no further.
    /// </summary>
    private void Threshold_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { Threshold_Changed(sender, e); e.Handled = true; } }
}
