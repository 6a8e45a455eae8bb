/*
 * Draws two price charts as WPF elements that render themselves directly in OnRender, with no
 * child controls. A shared base supplies colours, a text helper that swaps each '₽' for a bitmap
 * icon, and whole-unit money formatting. The timeline chart turns observations into slots, scales
 * them to a padded price range and draws lines, a threshold marker and a hover tooltip. OnRender
 * stores the plot bounds in fields that the mouse handlers later read, so hit-testing works only
 * after a layout pass. The frequency chart draws one bar per price band and raises
 * ThresholdSelected with the lower bound of the row the user clicks.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValviNor.HarvestOriginal.Services;

namespace ValviNor.HarvestOriginal.UI;

public abstract class PriceChart : FrameworkElement
{
    private static readonly BitmapImage CurrencyIcon = new(new Uri("pack://application:,,,/Assets/Brand/ruble.png"));
    protected static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(146, 153, 173));
    protected static readonly Brush Cyan = new SolidColorBrush(Color.FromRgb(54, 220, 224));
    protected static readonly Brush Purple = new SolidColorBrush(Color.FromRgb(139, 92, 246));
    protected static readonly Pen GridPen = new(new SolidColorBrush(Color.FromRgb(40, 48, 67)), 1);

    /// <summary>
    /// Splits the text on '₽' and draws each piece in turn, placing the currency bitmap between
    /// pieces. For "Порог 500 ₽" that gives two pieces and one icon. The x position moves by the
    /// trailing-whitespace width, so a space before the sign is kept. It then moves by size + 3,
    /// which leaves a 2px gap after the icon, since the icon is size + 1 wide.
    /// </summary>
    protected void Text(DrawingContext dc, string text, double x, double y, Brush? brush = null, double size = 11)
    {
        var parts = text.Split('₽');
        for (var part = 0; part < parts.Length; part++)
        {
            var formatted = new FormattedText(
                parts[part],
                CultureInfo.GetCultureInfo("ru-RU"),
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                size,
                brush ?? Muted,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(formatted, new Point(x, y));
            x += formatted.WidthIncludingTrailingWhitespace;
            if (part < parts.Length - 1)
            {
                dc.DrawImage(CurrencyIcon, new Rect(x, y + 1, size + 1, size + 1));
                x += size + 3;
            }
        }
    }

    /// <summary>
    /// Rounds to zero decimal places before formatting, so every axis label, tooltip and band label
    /// shows whole units.
    /// </summary>
    protected static string Money(decimal value) => PriceMath.FormatCurrency(decimal.Round(value));
}

/// <summary>График таймлайна; точные значения по наведению, выбор дня по клику.</summary>
public sealed class PriceTimelineChart : PriceChart
{
    private IReadOnlyList<TimelineSlot> slots = Array.Empty<TimelineSlot>();
    private decimal threshold;
    private int period;
    private int hover = -1;
    private double left;
    private double right;
    private double top;
    private double bottom;

    public event Action<DateTime>? DaySelected;
    public int PositionCount => slots.Count;

    /// <summary>
    /// A given day replaces the period view with that day's slots, and period is forced to 0. That
    /// switches the chart to hourly "HH:mm" labels, hides the median/minimum lines and turns off
    /// click-to-select. The hover index is reset because it indexes the old slot list.
    /// </summary>
    public void SetData(IReadOnlyList<PriceObservation> observations, decimal minimum, int selectedPeriod = 0, DateTime? day = null)
    {
        slots = day is null
            ? PriceTimeline.Build(observations, selectedPeriod, DateTimeOffset.Now)
            : PriceTimeline.ForDay(observations, day.Value, DateTimeOffset.Now);
        threshold = minimum;
        period = day is null
            ? selectedPeriod
            : 0;
        hover = -1;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        // These bounds are kept in fields because OnMouseMove and OnMouseLeftButtonDown map cursor
        // positions with them. Before the first render they are all 0, so the right <= left guards
        // reject input.
        left = 74;
        right = ActualWidth - 24;
        top = 36;
        bottom = ActualHeight - 38;
        if (right <= left || bottom <= top || slots.Count == 0)
        {
            return;
        }

        var prices = slots.Where(s => s.Price != null).ToList();
        // In period views the lower bound comes from each slot's Low, so the minimum line fits
        // inside the range. Both here and in the drawing below, Low and High are dereferenced for
        // every priced slot whenever period is not 0.
        decimal low = prices.Count == 0 ? 0 : prices.Min(s => period == 0 ? s.Price!.Value : s.Low!.Value);
        var high = prices.Count == 0 ? 100 : prices.Max(s => s.Price!.Value);
        // Pads the range by 15% of its span, and by at least 1. For prices 100–200 the band is 15,
        // giving 85–215. A flat 50 uses 15% of the value itself, giving 42.5–57.5. A flat 0 gives
        // 0–1, which keeps Y from dividing by zero. With no prices the range becomes 0–115.
        var band = Math.Max(1, (high == low ? high : high - low) * .15m);
        low = Math.Max(0, low - band);
        high += band;

        double Y(decimal price) => bottom - (double)((price - low) / (high - low)) * (bottom - top);
        double X(int index) => slots.Count == 1 ? (left + right) / 2 : left + index * (right - left) / (slots.Count - 1);
        var minBrush = new SolidColorBrush(Color.FromRgb(245, 181, 94));
        if (period != 0 && hover < 0)
        {
            dc.DrawLine(new Pen(Purple, 2.5), new Point(left + 8, 13), new Point(left + 28, 13));
            Text(dc, "Медиана", left + 35, 5);
            dc.DrawLine(new Pen(minBrush, 2), new Point(left + 120, 13), new Point(left + 140, 13));
            Text(dc, "Минимальная цена", left + 147, 5);
        }

        for (var i = 0; i <= 4; i++)
        {
            var value = low + (high - low) * i / 4m;
            var y = Y(value);
            dc.DrawLine(GridPen, new Point(left, y), new Point(right, y));
            Text(dc, Money(value), 0, y - 7);
        }

        // Thins the axis labels to about one per 43px (hourly) or 58px (period). With 24 slots
        // over 600px hourly, 600/43 ≈ 13.95, so step = ceil(1.72) = 2 and every other slot gets a
        // label.
        var step = Math.Max(1, (int)Math.Ceiling(slots.Count / Math.Max(2, (right - left) / (period == 0 ? 43 : 58))));
        for (var i = 0; i < slots.Count; i++)
        {
            var x = X(i);
            dc.DrawLine(GridPen, new Point(x, bottom), new Point(x, bottom + 4));
            // The last slot gets a label when it sits at least half a step past the previous
            // label. With step 2 and index 23, 23 % 2 = 1 ≥ 1, so it is labelled.
            if (i % step == 0 || (i == slots.Count - 1 && i % step >= step / 2.0))
            {
                Text(dc, slots[i].Start.LocalDateTime.ToString(period == 0 ? "HH:mm" : "dd.MM"), x - 15, bottom + 12, null, 10);
            }
        }

        var pen = new Pen(Purple, 2.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var previous = -1;
        // Joins each priced slot to the previous priced one, so empty slots are bridged. Adjacent
        // pairs get a solid line plus a gradient fill down to the axis. Bridged gaps get a
        // dash-dot line with no fill, which marks the values in between as interpolated.
        for (var i = 0; i < slots.Count; i++)
        {
            if (slots[i].Price is not { } current)
            {
                continue;
            }
            if (previous < 0)
            {
                previous = i;
                continue;
            }
            var p1 = new Point(X(previous), Y(slots[previous].Price!.Value));
            var p2 = new Point(X(i), Y(current));
            var area = new StreamGeometry();
            using (var g = area.Open())
            {
                g.BeginFigure(new Point(p1.X, bottom), true, true);
                g.LineTo(p1, true, false);
                g.LineTo(p2, true, false);
                g.LineTo(new Point(p2.X, bottom), true, false);
            }

            var interpolated = i - previous > 1;
            if (!interpolated)
            {
                dc.DrawGeometry(new LinearGradientBrush(Color.FromArgb(45, 139, 92, 246), Color.FromArgb(0, 139, 92, 246), 90), null, area);
            }
            dc.DrawLine(interpolated
                ? new Pen(Purple, 2) { DashStyle = DashStyles.DashDot }
                : pen, p1, p2);
            if (period != 0)
            {
                dc.DrawLine(new Pen(minBrush, 2) { DashStyle = interpolated ? DashStyles.DashDot : DashStyles.Solid },
                    new Point(X(previous), Y(slots[previous].Low!.Value)), new Point(X(i), Y(slots[i].Low!.Value)));
            }
            previous = i;
        }

        for (var i = 0; i < slots.Count; i++)
        {
            if (slots[i].Price is not { } price)
            {
                continue;
            }
            // Only a slot with no priced direct neighbour gets this short 6px tick, because no
            // solid segment reaches it. It may still be touched by a dashed bridge.
            if ((i > 0 && slots[i - 1].Price != null) || (i < slots.Count - 1 && slots[i + 1].Price != null))
            {
                continue;
            }
            dc.DrawLine(pen, new Point(X(i) - 3, Y(price)), new Point(X(i) + 3, Y(price)));
            if (period != 0)
            {
                dc.DrawLine(new Pen(minBrush, 2), new Point(X(i) - 3, Y(slots[i].Low!.Value)), new Point(X(i) + 3, Y(slots[i].Low!.Value)));
            }
        }

        // The threshold line is drawn only when the threshold falls inside the padded range. The
        // label sits 20px above the line, clamped to the top edge.
        if (threshold >= low && threshold <= high && prices.Count > 0)
        {
            var y = Y(threshold);
            dc.DrawLine(new Pen(Cyan, 1) { DashStyle = DashStyles.Dash }, new Point(left, y), new Point(right, y));
            Text(dc, "Порог " + Money(threshold) + " ₽", left + 8, Math.Max(0, y - 20), Cyan);
        }

        if (prices.Count == 0)
        {
            Text(dc, "В этом периоде пока нет наблюдений", left + 15, (top + bottom) / 2);
        }

        if (hover >= 0 && hover < slots.Count)
        {
            var selected = slots[hover];
            var x = X(hover);
            dc.DrawLine(new Pen(Muted, 1) { DashStyle = DashStyles.Dot }, new Point(x, top), new Point(x, bottom));
            if (selected.Price is { } price)
            {
                dc.DrawEllipse(Cyan, new Pen(Brushes.White, 1), new Point(x, Y(price)), 4.5, 4.5);
            }
            if (period != 0 && selected.Low is { } selectedLow)
            {
                dc.DrawEllipse(minBrush, new Pen(Brushes.White, 1), new Point(x, Y(selectedLow)), 4, 4);
            }
            // The end is moved back one tick so that an exclusive end at midnight belongs to the
            // previous day. For example, 01.03 00:00–02.03 00:00 shows as the single date
            // 01.03.yyyy, not a range.
            var date = period == 0
                ? selected.Start.LocalDateTime.ToString("dd.MM HH:mm")
                : selected.Start.LocalDateTime.Date == selected.End.AddTicks(-1).LocalDateTime.Date
                    ? selected.Start.LocalDateTime.ToString("dd.MM.yyyy")
                    : $"{selected.Start.LocalDateTime:dd.MM}–{selected.End.AddTicks(-1).LocalDateTime:dd.MM}";
            var detail = selected.Price is { } median
                ? period == 0
                    ? date + " · " + Money(median) + " ₽"
                    : $"{date} · медиана {Money(median)} ₽ · мин. {Money(selected.Low!.Value)} ₽ · макс. {Money(selected.High!.Value)} ₽ · наблюдений: {selected.Count} ч"
                : date + " · нет наблюдений";
            // The tooltip covers the same top strip as the legend, which is why the legend is
            // hidden while hovering. Its width is capped at 650px.
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(31, 38, 56)), null, new Rect(left, 0, Math.Min(650, right - left), 26), 6, 6);
            Text(dc, detail, left + 8, 5, Brushes.White, 10);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (slots.Count == 0 || right <= left)
        {
            return;
        }
        // Maps x linearly onto slot indexes and rounds to the nearest one, which matches X(index).
        // With 25 slots over 600px, a cursor 300px past left gives 0.5 × 24 = 12.
        var next = Math.Clamp((int)Math.Round((e.GetPosition(this).X - left) / (right - left) * (slots.Count - 1)), 0, slots.Count - 1);
        if (next != hover)
        {
            hover = next;
            InvalidateVisual();
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        hover = -1;
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        var point = e.GetPosition(this);
        // Clicks count only in period views and inside the plot. The extra 25px below bottom takes
        // in the date-label strip.
        if (period == 0 || slots.Count == 0 || right <= left || point.X < left || point.X > right || point.Y < top || point.Y > bottom + 25)
        {
            return;
        }
        var index = Math.Clamp((int)Math.Round((point.X - left) / (right - left) * (slots.Count - 1)), 0, slots.Count - 1);
        DaySelected?.Invoke(slots[index].Start.LocalDateTime.Date);
        e.Handled = true;
    }
}

/// <summary>Диаграмма частоты позиций. Нажатие на строку полосы выбирает её нижнюю границу как порог.</summary>
public sealed class PriceFrequencyChart : PriceChart
{
    /// <summary>
    /// Band indexes match hitBoxes indexes one-to-one, because both are walked in the same order in
    /// OnRender.
    /// </summary>
    private IReadOnlyList<PriceBand> bands = Array.Empty<PriceBand>();
    private readonly List<Rect> hitBoxes = new();

    public event Action<decimal>? ThresholdSelected;

    public void SetData(IReadOnlyList<PriceObservation> samples, decimal threshold)
    {
        bands = PriceDistribution.Bands(samples, threshold);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        hitBoxes.Clear();
        if (bands.Count == 0)
        {
            Text(dc, "Частота появится после сбора цен.", 12, ActualHeight / 2);
            return;
        }

        const double labelWidth = 135;
        var available = ActualWidth - 105;
        // Rows are at most 33px high and otherwise share the height left after a 12px margin. Ten
        // bands in 212px give 20px rows.
        var rowHeight = Math.Min(33, (ActualHeight - 12) / bands.Count);
        if (available <= labelWidth)
        {
            return;
        }
        var maximum = Math.Max(1, bands.Max(b => b.Count));
        for (var i = 0; i < bands.Count; i++)
        {
            var band = bands[i];
            var y = i * rowHeight + 4;
            Text(dc, (band.Lower == band.Upper ? Money(band.Lower) : Money(band.Lower) + "–" + Money(band.Upper)) + " ₽", 0, y + 3, size: 10);
            // Bars are scaled to the largest band. With ActualWidth 505 the bar area is 400 − 135
            // = 265px, so a band of 5 against a maximum of 10 gets 132.5px. The Max(1, …) guard
            // keeps this from dividing by zero when every count is 0.
            var width = (available - labelWidth) * band.Count / maximum;
            dc.DrawRoundedRectangle(Purple, null, new Rect(labelWidth, y, width, 19), 4, 4);
            if (band.AtOrAboveThreshold > 0)
            {
                // The cyan overlay covers the share of the band at or above the threshold. It
                // starts at the same left edge, so it reads as part of the purple bar.
                dc.DrawRoundedRectangle(Cyan, null, new Rect(labelWidth, y, width * band.AtOrAboveThreshold / band.Count, 19), 4, 4);
            }
            Text(dc, $"{band.Count} ч · {band.Share:P0}", available + 10, y + 2);
            // A hit box spans the full width and row height, so clicking a label or the empty
            // space beside a bar also selects that band.
            hitBoxes.Add(new Rect(0, y, ActualWidth, rowHeight));
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        var point = e.GetPosition(this);
        // Hit boxes are rebuilt only in OnRender. Before the first render, or when the width is
        // too small for bars, the list is empty and clicks do nothing.
        for (var i = 0; i < hitBoxes.Count; i++)
        {
            if (hitBoxes[i].Contains(point))
            {
                ThresholdSelected?.Invoke(bands[i].Lower);
                break;
            }
        }
    }
}
