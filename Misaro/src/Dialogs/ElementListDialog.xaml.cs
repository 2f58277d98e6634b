/*
 * Shows a generated part list for one or all cooling cycles, chosen in a combo box. The list
 * document is rebuilt whenever the selection changes and again after the price list dialog closes.
 * G50 export is passed to the shared command handlers. CSV and RTF export run from the options the
 * user confirms in the export dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Misaro.Controls;
using Misaro.Core;
using Misaro.Documents;

namespace Misaro.Dialogs
{
    public partial class ElementListDialog
    {
        /// <summary>
        /// Display wrapper holding a single read-only name given at construction.
        /// </summary>
        private class ComboBoxItemAll
        {
            private string _name;
            public string Name => _name;
            
            public ComboBoxItemAll(string name)
            {
                _name = name;
            }
        }

        public ElementListDialog()
        {
            InitializeComponent();
            // The current cycle is selected before the SelectionChanged handler is attached, so
            // that selection does not trigger a build; the next line builds the list once.
            InitComboBoxCycles();
            BuildPartList();
        }

        private void InitComboBoxCycles()
        {
            comboBoxCycles.SelectCurrentCycle();
            comboBoxCycles.SelectionChanged += comboBoxCycles_SelectionChanged;
        }
        
        private CoolingCycle[] GetSelectedCycles()
        {
            // When the selected value is not a CoolingCycle, for example nothing is selected,
            // every known cycle is returned instead of a single one.
            if (comboBoxCycles.SelectedValue is CoolingCycle cl)
            {
                return new CoolingCycle[] { cl };
            }

            return CoolingCycle.CoolingCycles.ToArray();
        }

        private void BuildPartList()
        {
            textBoxParts.Document = PartListBuilder.Create(GetSelectedCycles(), PartListBuilder.DefaultOptions);
        }

        private void comboBoxCycles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BuildPartList();
        }

        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        private void G50Export_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MisaroCommandHandlers.G50Export_Executed(sender, e);
        }

        private void G50Export_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            MisaroCommandHandlers.G50Export_CanExecute(sender, e);
        }

        private void buttonPriceList_Click(object sender, RoutedEventArgs e)
        {
            var priceListDialog = new PriceListDialog();
            priceListDialog.ShowDialog();
            // The part list is regenerated only after the modal price list dialog has closed.
            BuildPartList();
        }

        private void buttonCvs_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ExportDialog { };
            
            dlg.ShowDialog();
            // DialogResult is a nullable bool, so only an explicit true continues. CSV and RTF are
            // checked separately, so one confirmation can write both files.
            if (dlg.DialogResult == true)
            {
                if (dlg.IsCsvChecked == true)
                {
                    ExportDocument ed = new ExportDocument();
                    ed.ExportCsv(dlg.FileName, dlg.GetCsvOptions());
                }
                if (dlg.IsRtfChecked == true)
                {
                    new RtfExport().Export(dlg.RtfFileName);
                }
            }
        }
    }
}
