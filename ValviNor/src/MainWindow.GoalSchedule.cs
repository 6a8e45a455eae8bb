/*
 * Defines nested helpers for the goal schedule. AddRow adds one six-column grid row, as a header
 * when data is null. PastDaysToggle stores its view flag on the tab, clears key and calls
 * refreshGoal. MenuMinMaxInfo holds five points in the field order of the Win32 MINMAXINFO
 * structure.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using ValviNor.UI;
namespace ValviNor;

public sealed partial class MainWindow : Form
{
    private sealed partial class ScheduleRows
    {
        internal void AddRow(int row, Dictionary<string, object>? data)
        {
            schedule.RowDefinitions.Add(new RowDefinition { MinHeight = row == 0 ? 54 : 56 });
            // This is true only when Status is a string exactly equal to this value. A missing key
            // or a non-string value gives false.
            var alert = data?.GetValueOrDefault("Status") as string == "В процессе";
            // The border spans all six columns and is added before the cells, so it draws beneath
            // them.
            var board = new Border { Background = row == 0 ? GlassTable.Header : alert ? GlassTable.Highlight : GlassTable.Row(row), BorderBrush = GlassTable.Line, BorderThickness = new(0, 0, 0, 1) };
            Grid.SetRow(board, row);
            Grid.SetColumnSpan(board, 6);
            schedule.Children.Add(board);
            for (var i = 0; i < 6; i++)
            {
                var caption = data is null;
                // Data rows read fields[i] and, for column 4, the brush stored under "Ink". A
                // missing key or a non-brush value throws here. Columns 1 and 2 of data rows are
                // semibold.
                var cell = new TextBlock
                {
                    Text = caption ? titles[i] : data![fields[i]].ToString(),
                    FontSize = caption ? 11 : 13,
                    Foreground = caption ? Brush("#A5AFC5") : i == 4 ? (System.Windows.Media.Brush)data!["Ink"] : Brush(i == 2 ? "#74D99A" : "#F1F3F9"),
                    FontWeight = !caption && i is 1 or 2 ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                    TextAlignment = i is 0 or 4 ? System.Windows.TextAlignment.Left : System.Windows.TextAlignment.Right,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new(14, 10, 14, 10)
                };
                Grid.SetRow(cell, row); Grid.SetColumn(cell, i); schedule.Children.Add(cell);
            }
        }
    }

    private sealed class PastDaysToggle
    {
        public bool view;

        /// <summary>
        /// Must be assigned before Click runs.
        /// </summary>
        public ScheduleRows rows = null!;

        internal void Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // If refreshGoal is null, only the two tab fields change.
            rows.tab.showPastDays = view;
            rows.tab.key = "";
            rows.tab.window.refreshGoal?.Invoke();
        }
    }

    private struct MenuMinMaxInfo
    {
        public System.Drawing.Point Reserved;

        public System.Drawing.Point MaxSize;

        public System.Drawing.Point MaxPosition;

        public System.Drawing.Point MinTrackSize;

        public System.Drawing.Point MaxTrackSize;
    }
}
