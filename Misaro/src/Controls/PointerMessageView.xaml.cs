/*
 * Shows a PointerMessage view model near the pointer and hides it after a delay. Setting non-empty
 * Text makes the message visible, clears its stored position and starts a DelayedExecution that
 * calls HideMessage; empty Text hides it at once. Mouse and drag movement over the main window
 * records the first pointer position. Later movement of more than 10 units from that position
 * calls Cancel(true) on the delayed hide, as does the static HideRequested event. The window and
 * static event handlers are removed on Unloaded.
 */
using Misaro.Tracing;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Misaro.Controls
{
    public partial class PointerMessageView : UserControl
    {
        private readonly Utils.DelayedExecution _delayedExecution;

        public PointerMessageView()
        {
            InitializeComponent();
            _delayedExecution = new Utils.DelayedExecution(HideMessage);
            this.DataContextChanged += PointerMessageView_DataContextChanged;
            this.Unloaded += PointerMessageView_Unloaded;

            // catch the main window
            Window mainWindow = Application.Current?.MainWindow;
            if (mainWindow != null)
            {
                // The handlers sit on the main window, so movement anywhere in it counts, not just
                // over this control; none are attached if there is no main window yet.
                mainWindow.MouseMove += MainWindow_MouseMove;
                mainWindow.DragOver += MainWindow_DragOver;
            }

            PointerMessage.HideRequested += OnViewModelHideRequested;
        }

        private void PointerMessageView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is PointerMessage vm)
            {
                // Text changes on the current view model drive the showing and hiding of the
                // message.
                vm.PropertyChanged += DC_PropertyChanged;
            }

            if (e.OldValue is PointerMessage vm2)
            {
                vm2.PropertyChanged -= DC_PropertyChanged;
            }
        }

        private void DC_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is PointerMessage pointerMessage)
            {
                if (e.PropertyName == nameof(PointerMessage.Text))
                {
                    if (string.IsNullOrEmpty(pointerMessage.Text))
                        HideMessage();
                    else
                    {
                        pointerMessage.IsVisible = true;
                        // Clearing Position makes the next mouse or drag event record a fresh
                        // reference point.
                        pointerMessage.Position = null;
                        _delayedExecution.Start(15000);
                    }
                }
            }
        }

        private void HideMessage()
        {
            if (this.DataContext is PointerMessage vm)
                vm.IsVisible = false;
        }

        private void MainWindow_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.DataContext is PointerMessage vm && vm.IsVisible)
            {
                if (!vm.Position.HasValue)
                    vm.Position = e.GetPosition(this);
                else
                { // a change of the position from the first to the second position doesn't abort the timer. The third position abort it.
                    // Distance in this control's coordinates: with (100,100) recorded and the
                    // pointer now at (107,108), the length is about 10.6, which exceeds 10.
                    double devLen = (e.GetPosition(this) - vm.Position.Value).Length;
                    if (devLen > 10) // is there a movement?
                        _delayedExecution.Cancel(true);
                }
            }
        }

        private void MainWindow_DragOver(object sender, DragEventArgs e)
        {
            if (this.DataContext is PointerMessage vm && vm.IsVisible)
            {
                if (!vm.Position.HasValue)
                    vm.Position = e.GetPosition(this);
                else
                {
                    // Same movement test as MainWindow_MouseMove, so dragging over the window also
                    // counts as movement.
                    double devLen = (e.GetPosition(this) - vm.Position.Value).Length;
                    if (devLen > 10) // is there a movement?
                        _delayedExecution.Cancel(true);
                }
            }
        }

        private void PointerMessageView_Unloaded(object sender, RoutedEventArgs e)
        {
            PointerMessage.HideRequested -= OnViewModelHideRequested;

            // evict the main window
            Window mainWindow = Application.Current?.MainWindow;
            if (mainWindow != null)
            {
                mainWindow.MouseMove -= MainWindow_MouseMove;
                mainWindow.DragOver -= MainWindow_DragOver;
            }
        }

        private void OnViewModelHideRequested(object sender, System.EventArgs e)
        {
            _delayedExecution.Cancel(true);
        }
    }
}
