/*
 * Lets the user edit an RC plot element's address as hundreds, tens and ones digits in three
 * numeric inputs. The constructor loads the digits. The first Loaded event and each value change
 * then recheck the entered combination and show an info or warning icon. Only Apply writes the
 * address back and refreshes the element's layout. Closing by any path drops the element
 * reference.
 */
using System;
using System.Windows;

using BelmeVan.Controls;

using Misaro.Plot;

namespace Misaro.Dialogs
{
    public partial class RCSystemDialog : Window
    {
        private PlotElementRC _pElm;
        
        public RCSystemDialog(PlotElementRC pElm)
        {
            InitializeComponent();
            _pElm = pElm;

            InitElementData();

            this.Loaded += RcSystemDialogLoaded;
        }

        private void InitElementData()
        {
            nudHundredsDigit.Value = _pElm.Address.GetHundredsDigit();
            nudTensDigit.Value = _pElm.Address.GetTensDigit();
            nudOnesDigit.Value = _pElm.Address.GetOnesDigit();
        }

        private void UpdatePlotElement()
        {
            // Each value is floored before conversion, so an entered 2.7 becomes digit 2.
            _pElm.Address.FromParts(Convert.ToUInt32(Math.Floor(nudHundredsDigit.Value)),
                                   Convert.ToUInt32(Math.Floor(nudTensDigit.Value)),
                                   Convert.ToUInt32(Math.Floor(nudOnesDigit.Value)));
            // The layout is refreshed so the new address is shown.
            _pElm.UpdateLayout();
        }

        private void UpdateAdressValidationPanel()
        {
            // Validation reads the live input values, not the stored address, so the icon reflects
            // edits that are not yet applied.
            if (_pElm.Address.IsAllowedAddress(Convert.ToUInt32(Math.Floor(nudHundredsDigit.Value)),
                                                Convert.ToUInt32(Math.Floor(nudTensDigit.Value)),
                                                 Convert.ToUInt32(Math.Floor(nudOnesDigit.Value))))
            {
                vpAddress.DisplayIcon = ValidationPanelIcon.Info;
            }
            else
            {
                vpAddress.DisplayIcon = ValidationPanelIcon.Warning;
            }
        }

        private void CleanUp()
        {
            _pElm = null;
        }

        private void RcSystemDialogLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing keeps this initial check to the first load only.
            this.Loaded -= RcSystemDialogLoaded;
            UpdateAdressValidationPanel();
        }

        private void ButtonApplyClick(object sender, RoutedEventArgs e)
        {
            UpdatePlotElement();
            // Closing raises WindowClosing, which clears the element reference after the write.
            this.Close();
        }

        private void CloseExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            this.Close();
        }

        private void NudValueChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateAdressValidationPanel();
        }

        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            CleanUp();
        }
    }
}
