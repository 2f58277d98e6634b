/*
 * Fills a project information panel from the plan singleton: the project name, an optional
 * description and four temperature lines using the Celsius unit resource. When a main window
 * instance exists, it also fills capacity, additional refrigerant amount and M-Net values.
 */
using System.Windows;
using System.Windows.Controls;
using Misaro.Core;

namespace Misaro.Printing
{
    /// <summary>
    /// Interaction logic for ProjectInfoPanel2.xaml
    /// </summary>
    public partial class ProjectInfoPanel2 : UserControl
    {
        /// <summary>
        /// Chains to the description constructor with null, so the description keeps its markup
        /// content.
        /// </summary>
        public ProjectInfoPanel2() : this(null)
        {
        }
        public ProjectInfoPanel2(string description)
        {
            InitializeComponent();

            PlanManager mgr = PlanManager.Instance;

            TextProject.Text = mgr.ProjectName;
            // A null or empty description leaves TextDescription as defined in the markup.
            if (!string.IsNullOrEmpty(description)) TextDescription.Text = description;

            string preUnit = Properties.Resources.Unit_Celsius;
            TextCoolingOutdoorDryBulbTemperature.Text = $"TK Außentemperatur: {mgr.CoolingOutdoorDryBulbTemperature} {preUnit}";
            TextCoolingIndoorBulbTemperature.Text = $"TK/FK Innentemperatur: {mgr.CoolingIndoorDryBulbTemperature} {preUnit} / {mgr.CoolingIndoorWetBulbTemperature} {preUnit}";
            TextHeatingOutdoorDryBulbTemperature.Text = $"TK/FK Außentemperatur: {mgr.HeatingOutdoorDryBulbTemperature} {preUnit} / {mgr.HeatingOutdoorWetBulbTemperature} {preUnit}";
            TextHeatingIndoorBulbTemperature.Text = $"TK Innentemperatur: {mgr.HeatingIndoorDryBulbTemperature} {preUnit}";

            WindowMain win = WindowMain.Instance;

            // Without a main window instance, the three window-derived texts keep their markup
            // content.
            if (win != null)
            {
                TextCapacties.Text = "Leistung: " + win.OverallCapacity;
                TextLiquidAmount.Text = "Zusätzliche Kältemittlmenge: " + win.AdditionalLiquidAmount;
                TextMNetPoints.Text = "Äq. Leistungsaufnahme (M-Net-Bus): " + win.MNetPoints;
            }
        }
    }
}
