/*
 * A WPF user control that shows one of three status indicators, tplOk, tplWarning or
 * tplUndetermined, picked by the DisplayIcon property. Setting the property stores the value and
 * makes that indicator visible while hiding the other two, and the constructor starts the control
 * at Undetermined.
 */
using System.Windows.Controls;

namespace BelmeVan.Controls
{
    public partial class ValidationPanel : UserControl
    {
        /// <summary>
        /// Only written through DisplayIcon's setter, so the stored value and the visible indicator
        /// stay in step.
        /// </summary>
        private ValidationPanelIcon _displayIcon;

        public ValidationPanelIcon DisplayIcon
        {
            get { return _displayIcon; }
            set
            {
                _displayIcon = value;

                // Any value other than Ok or Warning falls to the default branch and shows
                // tplUndetermined. Hidden rather than Collapsed keeps each indicator's layout
                // space.
                switch (_displayIcon)
                {
                    case ValidationPanelIcon.Ok:
                        tplOk.Visibility = System.Windows.Visibility.Visible;
                        tplUndetermined.Visibility = System.Windows.Visibility.Hidden;
                        tplWarning.Visibility = System.Windows.Visibility.Hidden;
                        break;
                    case ValidationPanelIcon.Warning:
                        tplOk.Visibility = System.Windows.Visibility.Hidden;
                        tplUndetermined.Visibility = System.Windows.Visibility.Hidden;
                        tplWarning.Visibility = System.Windows.Visibility.Visible;
                        break;
                    default:
                        tplOk.Visibility = System.Windows.Visibility.Hidden;
                        tplUndetermined.Visibility = System.Windows.Visibility.Visible;
                        tplWarning.Visibility = System.Windows.Visibility.Hidden;
                        break;
                }
            }
        }

        public ValidationPanel()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because the setter uses the named elements, which
            // that call creates.
            DisplayIcon = ValidationPanelIcon.Undetermined;
        }
    }
}
