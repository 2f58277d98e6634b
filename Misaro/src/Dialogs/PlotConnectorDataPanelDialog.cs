/*
 * Edits the Length of a PlotConnectorDataPanel, which is also the window's DataContext. Length is
 * copied into the text box on open and written back on OK only if automatic pipe length is off.
 * Escape closes without saving.
 */
using Misaro.Plot;
using System.Windows;
using System.Windows.Input;

namespace Misaro.Dialogs
{
    /// <summary>
    /// Interaction logic for PlotConnectorDataPanelDialog.xaml
    /// </summary>
    public partial class PlotConnectorDataPanelDialog : Window
    {
        private PlotConnectorDataPanel _dataPanel;

        public PlotConnectorDataPanelDialog(PlotConnectorDataPanel dataPanel)
        {
            InitializeComponent();

            _dataPanel = dataPanel;

            this.DataContext = _dataPanel;

            textBoxLength.Value = dataPanel.Length;

            // Only an explicit true disables editing; false or null leaves the box enabled.
            textBoxLength.IsEnabled = !(Core.PlanManager.Instance.AutoPipeLength == true);
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {

            if (!(Core.PlanManager.Instance.AutoPipeLength == true))
            {
                double value = textBoxLength.Value;

                // Zero or negative entries are dropped, so Length keeps its previous value.
                if (value > 0)
                    _dataPanel.Length = value;
            }

            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            textBoxLength.Focus();
            textBoxLength.SelectAll();

        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);

            // Releases the panel once the window is closed.
            _dataPanel = null;
        }
    }
}
