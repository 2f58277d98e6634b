/*
 * Builds one plain-text listing of every device model, grouped by category, and shows it in the
 * dialog's text box. The constructor fills the list right after InitializeComponent. ListAllUnits
 * then adds, for each category, a headline and one line per unit from UnitDataProvider or a static
 * collection. Most categories keep only units whose Archive is Default. The close command handler
 * just closes the window.
 */
using Misaro.Data;
using Misaro.Properties;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Misaro.Dialogs
{
    /// <summary>
    /// Interaction logic for AllUnitsDialog.xaml
    /// </summary>
    public partial class AllUnitsDialog : Window
    {
        public AllUnitsDialog()
        {
            InitializeComponent();

            this.ListAllUnits();
        }

        private void ListAllUnits()
        {
            // The title has no trailing newline; the next headline begins with one, so the first
            // category starts on its own line.
            string text = "Alle Gerätemodelle";

            // GetHeadlineString wraps a resource text T as newline, "T:", newline. Each unit line
            // already ends in a newline, so every section after the first is preceded by an empty
            // line.
            text += this.GetHeadlineString(Misaro.Properties.Resources.Translation_OutdoorUnits);
            foreach (OutdoorUnitData data in UnitDataProvider.GetOutdoorUnitsAll().Where(u => u.Archive == ArchiveStatus.Default))
            {
                text += this.GetUnitString(data);
            }

            text += this.GetHeadlineString(Misaro.Properties.Resources.Translation_IndoorUnits);
            // Indoor units get no Archive filter here; which units appear depends only on what
            // GetIndoorUnitsAll returns for the argument true.
            foreach (IndoorUnitData data in UnitDataProvider.GetIndoorUnitsAll(true))
            {
                text += this.GetUnitString(data);
            }

            text += this.GetHeadlineString(Misaro.Properties.Resources.Translation_BCControllers);
            foreach (BCData data in UnitDataProvider.GetAllBCs().Where(u => u.Archive == ArchiveStatus.Default))
            {
                text += this.GetUnitString(data);
            }

            text += this.GetHeadlineString(Misaro.Properties.Resources.Translation_TPieces);
            // T-pieces are read from a static collection on TPieceSharedData rather than from
            // UnitDataProvider.
            foreach (TPieceSharedData data in TPieceSharedData.AllTpieces.Where(u => u.Archive == ArchiveStatus.Default))
            {
                text += this.GetUnitString(data);
            }

            text += this.GetHeadlineString(Misaro.Properties.Resources.Translation_MultiTPieces);
            foreach (MultiTPieceData data in UnitDataProvider.GetMultiTPieces().Where(u => u.Archive == ArchiveStatus.Default))
            {
                text += this.GetUnitString(data);
            }

            text += this.GetHeadlineString(Misaro.Properties.Resources.Translation_DeviceRemoteControls);
            foreach (RemoteControlDeviceData data in UnitDataProvider.GetRemoteControlsDevice().Where(u => u.Archive == ArchiveStatus.Default))
            {
                text += this.GetUnitString(data);
            }

            text += this.GetHeadlineString(Misaro.Properties.Resources.Translation_SystemRemoteControls);
            foreach (RemoteControlSystemData data in UnitDataProvider.GetRemoteControlsSystem().Where(u => u.Archive == ArchiveStatus.Default))
            {
                text += this.GetUnitString(data);
            }

            text += this.GetHeadlineString(Misaro.Properties.Resources.Translation_Miscellaneous);
            // Miscellaneous elements are only IExportable, not ElementSharedData, so GetUnitString
            // can't be used. They print ProductName, and the format leaves a space before the
            // newline.
            foreach (IExportable element in UnitDataProvider.MiscElements)
            {
                text += string.Format("{0} {1}", element.ProductName, System.Environment.NewLine);
            }

            // The whole text is built by concatenation and assigned to the box once at the end.
            AllUnitsBox.Text = text;
        }

        private string GetHeadlineString(string text)
        {
            return string.Format("{0}{1}:{0}", System.Environment.NewLine, text);
        }

        private string GetUnitString(ElementSharedData data)
        {
            return data.FullName + System.Environment.NewLine;
        }

        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.Close();
        }
    }
}
