/*
 * Drop-down control whose top buttons toggle a popup of sub buttons held in RollOutContainer. The
 * popup has StaysOpen set, so it is closed by hand: when it loses focus and, if the host is a
 * Window, when the window moves, resizes or gets a left mouse release. A click on a top button
 * closes an open popup. It opens the popup only when the click came from a DragButton that is not
 * dragging.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Misaro.Controls
{
    public partial class DropDownBox : UserControl
    {
        private readonly UIElement _mainContainer;

        public DropDownBox(UIElement mainContainer)
        {
            InitializeComponent();
            _mainContainer = mainContainer;
            // Because of StaysOpen, an outside click does not close the popup by itself. The
            // handlers below close it instead.
            RollOutPopup.StaysOpen = true;
            RollOutPopup.LostFocus += RollOutPopup_LostFocus;
            // If the container is not a Window, none of these handlers are attached, and only
            // LostFocus closes the popup.
            var mainWindow = _mainContainer as Window;
            if (mainWindow != null)
            {
                mainWindow.LocationChanged += mainContainer_LocationChanged;
                mainWindow.SizeChanged += DropDownBox_SizeChanged;
                RollOutContainer.MouseMove += RollOutPopup_MouseMove;

                mainWindow.MouseLeftButtonUp += mainWindow_MouseLeftButtonUp;
            }
        }

        private void mainWindow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            RollOutPopup.IsOpen = false;
        }

        private void RollOutPopup_MouseMove(object sender, MouseEventArgs e)
        {
            // The cast holds because this handler is only attached when the container is a Window.
            RollOutContainer.Cursor = ((Window) _mainContainer).Cursor;
        }

        private void DropDownBox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RollOutPopup.IsOpen = false;
        }

        private void mainContainer_LocationChanged(object sender, EventArgs e)
        {
            RollOutPopup.IsOpen = false;
        }

        private void RollOutPopup_LostFocus(object sender, RoutedEventArgs e)
        {
            RollOutPopup.IsOpen = false;
        }

        public void SetTopButton(Control btn)
        {
            btn.MouseUp += BtnMouseUp;
            TopContainer.Children.Add(btn);
        }

        public void RemoveTopButton(Control btn)
        {
            // The check means an unknown button is left alone and its handler is not removed
            // twice.
            if (TopContainer.Children.Contains(btn))
            {
                btn.MouseUp -= BtnMouseUp;
                TopContainer.Children.Remove(btn);
            }
        }

        public void AddSubButton(DragButton btn)
        {
            RollOutContainer.Children.Add(btn);
        }

        private void BtnMouseUp(object sender, MouseButtonEventArgs e)
        {
            var dragButton = e.Source as DragButton;
            if (dragButton != null)
            {
                if (RollOutPopup.IsOpen)
                {
                    RollOutPopup.IsOpen = false;
                }
                else
                {
                    if (!dragButton.IsDragging)
                    {
                        RollOutPopup.IsOpen = true;
                        // Focus moves into the popup so that its LostFocus handler can close it
                        // later.
                        FocusManager.SetFocusedElement(_mainContainer, RollOutPopup);
                    }
                }
            }

            // The event is marked handled even when the source is not a DragButton.
            e.Handled = true;
        }
    }
}
