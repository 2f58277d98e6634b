/*
 * Singleton panel for choosing which category item lies behind a wall. GetInstance stores the wall
 * and refreshes the combo box, and _isFilling makes the selection handler ignore the change raised
 * by that refresh, so only user picks reach the wall.
 */
using Misaro.CoolingLoad;
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Floorplan.Controls
{
    /// <summary>
    /// Interaction logic for FPWallControl.xaml
    /// </summary>
    public partial class FPWallControl : UserControl
    {
        private static FPWallControl _instance;
        private Wall _wall;
        private bool _isFilling;

        private static FPWallControl Instance
        {
            get { if (_instance == null) _instance = new FPWallControl(); return _instance; }
        }

        public static Wall Wall
        {
            get { return Instance._wall; }
            private set { Instance._wall = value; Instance.FillControls(); }
        }

        private FPWallControl()
        {
            InitializeComponent();
            InitControls();
        }

        private void InitControls()
        {
            cbBehind.DisplayMemberPath = "DisplayText";
            // Bound once when the singleton is built.
            cbBehind.ItemsSource = CoolingLoadManager.WallBehindProperty.Items;
        }

        public static FPWallControl GetInstance(Wall wall)
        {
            Wall = wall;
            return Instance;
        }

        private void FillControls()
        {
            _isFilling = true;
            if (Wall != null)
            {
                // With no SelectedValuePath, SelectedValue is the item itself, so the wall's
                // current item is matched in the list.
                cbBehind.SelectedValue = Wall.WallBehind;
            }
            _isFilling = false;
        }

        private void cbBehind_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isFilling)
            {
                // A user's pick is written straight onto the current wall.
                Wall.WallBehind = (CLPropertyItem)cbBehind.SelectedValue;
            }
        }
    }
}
