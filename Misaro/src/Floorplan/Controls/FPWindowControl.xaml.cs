/*
 * Singleton panel for choosing a window's shading category item. GetInstance assigns the window,
 * which fills the combo box; the _isFilling flag keeps the SelectionChanged raised during that
 * fill from writing back, so only user picks update the window.
 */
using Misaro.CoolingLoad;
using Misaro.Floorplan.StructuralElements;
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Floorplan.Controls
{
    /// <summary>
    /// Interaction logic for FPWindowControl.xaml
    /// </summary>
    public partial class FPWindowControl : UserControl
    {
        private static FPWindowControl _instance;
        private FPElementWindow _window;
        private bool _isFilling;

        private static FPWindowControl Instance
        {
            get { if (_instance == null) _instance = new FPWindowControl(); return _instance; }
        }

        public static FPElementWindow Window
        {
            get { return Instance._window; }
            // FillControls skips a null window, so assigning null leaves the previous selection on
            // screen.
            private set { Instance._window = value; Instance.FillControls(); }
        }

        public static FPWindowControl GetInstance(FPElementWindow window)
        {
            Window = window;
            return Instance;
        }

        private FPWindowControl()
        {
            InitializeComponent();
            InitControls();
        }

        private void InitControls()
        {
            cbShadowing.DisplayMemberPath = "DisplayText";
            // Bound once at construction; if "WindowShading" is not registered by then,
            // GetPropertyByKey returns the shared empty category and the list is empty.
            cbShadowing.ItemsSource = CLProperty.GetPropertyByKey("WindowShading").Items;
        }

        private void FillControls()
        {
            _isFilling = true;
            if (Window != null)
            {
                // SelectedValue without a path equals the item, so the window's current item is
                // selected by matching it in the list.
                cbShadowing.SelectedValue = Window.WindowShading;
            }
            _isFilling = false;
        }

        private void cbShadowing_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isFilling)
            {
                // The list holds CLPropertyItem objects, so the cast holds; an empty selection
                // writes null.
                Window.WindowShading = (CLPropertyItem)cbShadowing.SelectedValue;
            }
        }
    }
}
