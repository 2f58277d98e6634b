/*
 * Shows a window whose plan control redraws the electrical plan of the current cooling cycle when
 * the refresh button is clicked, and closes through a bound close command.
 */
using Misaro.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Misaro.Dialogs
{
    /// <summary>
    /// Erstellt und Zeigt einen Elektroplan zum aktuellen Kreislauf.
    /// </summary>
    public partial class ElectroPlanDialog : Window
    {
        public ElectroPlanDialog()
        {
            InitializeComponent();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // The cycle is read at click time, so the plan shows whatever cycle is current then,
            // not the one current when the window opened.
            this.ePlan.DrawPlan(CoolingCycle.CurrentCycle);
        }

        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.Close();
        }
    }
}
