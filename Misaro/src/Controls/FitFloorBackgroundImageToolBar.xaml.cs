using System;
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Controls
{
    /// <summary>
    /// Tool bar shown while the floor's background image is fitted (FitBackgroundImageGizmo):
    /// reset the image, keep it as it is, or go back to where it was.
    /// </summary>
    public partial class FitFloorBackgroundImageToolBar : UserControl
    {
        public FitFloorBackgroundImageToolBar()
        {
            InitializeComponent();
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            ResetAction?.Invoke(this, EventArgs.Empty);
        }

        private void Done_Click(object sender, RoutedEventArgs e)
        {
            DoneAction?.Invoke(this, EventArgs.Empty);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            CancelAction?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler<EventArgs> ResetAction;

        public event EventHandler<EventArgs> DoneAction;

        public event EventHandler<EventArgs> CancelAction;
    }
}
