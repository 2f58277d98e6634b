/*
 * Lists every address in the preselected element's address range next to the indoor unit that
 * currently holds it, and lets the user claim a free address or swap with an occupied one. The
 * list is built only when an element is passed to the constructor, which also binds the top grid
 * to it, and each button click changes the address and then rebuilds the list so the rows show the
 * new assignment.
 */
using Misaro.Core;
using Misaro.Plot;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Misaro.Dialogs
{
    /// <summary>
    /// Interaction logic for DeviceAddresOverviewDialog.xaml
    /// </summary>
    public partial class DeviceAddressOverviewDialog : Window
    {
        public PlotElement _pElmPreselected;

        /// <summary>
        /// With no element, the top grid gets no data context and the list stays empty.
        /// </summary>
        public DeviceAddressOverviewDialog() : this(null)
        {

        }

        public DeviceAddressOverviewDialog(PlotElement preselected)
        {
            InitializeComponent();
            _pElmPreselected = preselected;

            if (_pElmPreselected != null)
            {
                GridTop.DataContext = _pElmPreselected;
                PopulateList();
            }
        }

        private void PopulateList()
        {
            var units = PlanManager.Instance.PlotElementsAll.OfType<PlotElementIndoorUnit>().ToList();
            var records = new List<object>();
            foreach (var adr in _pElmPreselected.Address.GetTotalRange())
            {
                var pEl = units.FirstOrDefault(p => p.AddressNumber == adr);
                // Labels longer than 20 characters are cut, so a 25-character label shows its
                // first 20, and the element's own row has its button disabled.
                if (pEl != null)
                    records.Add(new { Address = adr, Name = pEl.ShortName, Note = pEl.Labeling == null ? "" : pEl.Labeling.Length > 20 ? pEl.Labeling.Substring(0, 20) : pEl.Labeling, AsTag = adr, Button = Properties.Resources.Button_Swap, Enable = pEl != _pElmPreselected });
                else
                    records.Add(new { Address = adr, Name = Properties.Resources.Translation_free, Note = "", AsTag = adr, Button = Properties.Resources.Button_Set, Enable = true });
            }

            ListRecords.ItemsSource = records;
        }

        private void ChangeAddress(uint adrNew)
        {
            _pElmPreselected.Address.SetOrSwapAddress(adrNew);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag is parsed as an unsigned address; the list is rebuilt even
            // when parsing fails.
            if (uint.TryParse((sender as System.Windows.Controls.Button).Tag.ToString(), out var adr))
            {
                ChangeAddress(adr);
            }
            PopulateList();
        }

        #region Commands

        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.Close();
        }
        #endregion
    }
}
