using System.Windows;
using Misaro.Plot;

namespace Misaro.Dialogs
{
    /// <summary>
    /// Edits the pipe lengths and bends (A to E) of a combined outdoor unit, laid out by the
    /// number of its base units (see <see cref="OutdoorBaseUnitsDialogTemplateSelector"/>). The
    /// stretch to the first branch comes from the drawing and is only shown. Values go to the unit
    /// directly.
    /// </summary>
    public partial class OutdoorBaseUnitsDialog : Window
    {
        public OutdoorBaseUnitsDialog(PlotElementOutdoorUnit unit)
        {
            Unit = unit;
            InitializeComponent();
            DataContext = this;
        }

        public PlotElementOutdoorUnit Unit { get; }
    }
}
