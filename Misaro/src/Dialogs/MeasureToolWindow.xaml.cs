using System.Windows;

namespace Misaro.Dialogs
{
    /// <summary>
    /// Tool window of <see cref="Misaro.Tools.ToolMeasure"/>: shows the measured line and takes
    /// its real length in meters. DataContext is the tool, which also closes the window.
    /// </summary>
    public partial class MeasureToolWindow : Window
    {
        public MeasureToolWindow()
        {
            InitializeComponent();
        }
    }
}
