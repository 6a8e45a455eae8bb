using System.Windows.Forms;
namespace ValviNor;

// The settings deck: the WinForms panel that holds the hidden per-page settings controls.
sealed class SettingsDeck : Panel { }

public sealed partial class MainWindow : Form
{
    // The statistics closure shared by the per-day chart and the detail table.
    private sealed class fd
    {
        public MainWindow bxi = null!;
        internal double bxo(IEnumerable<RunStatistics.Run> runs) => runs.Sum(RunStatistics.CandyValue);
    }
}
