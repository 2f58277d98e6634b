using Misaro.Floorplan.Tools;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Floorplan.Controls
{
    /// <summary>
    /// Interaction logic for FPToolBar.xaml
    /// </summary>
    public partial class FPToolBar : UserControl
    {
        public FPToolBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised when the finish button signals that the current drawing is complete.
        /// </summary>
        public event EventHandler<EventArgs> Finished;

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Checking the pointer unchecks the other buttons in the Tools group, so drawing
            // starts with the pointer selected.
            buttonPointer.IsChecked = true;
        }

        private void buttonFinish_Click(object sender, RoutedEventArgs e)
        {
            // The current tool is ended before Finished is raised, so listeners see the completed
            // drawing. A current tool must exist.
            FPTool.CurrentTool.EndTool();
            if (Finished != null) Finished(this, new EventArgs());
        }
    }
}
