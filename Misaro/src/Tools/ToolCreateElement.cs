/*
 * Base class for tools that place one new plot element by dragging it in from outside. Subclasses
 * create _pElm when the cursor enters the floor and set DRAG mode. This class hides the element
 * when the cursor leaves the floor and finalizes it on left button up. At that point the element
 * is either made opaque, selected and announced, or discarded if its position is not allowed.
 * Releasing the button over the window instead discards it, and every outcome returns the
 * application to the pointer tool.
 */
using Misaro.Core;
using Misaro.Input;
using Misaro.Plot;
using System;
using System.Windows;
using System.Windows.Input;

namespace Misaro.Tools
{
    internal class ToolCreateElement : Tool
    {
        /// <summary>
        /// Static, so handlers see placements from every instance of every subclass. The sender is
        /// the placed element.
        /// </summary>
        public static event EventHandler<EventArgs> ElementPlaced;

        #region End Tool
        protected virtual void EndTool()
        {
            ToolOptions = null;
            _pElm = null;
            PlanManager.Instance.CurrentToolType = MisaroToolType.POINTER;
            PlanManager.Instance.CurrentFloor.Cursor = Cursors.Arrow;
            WindowMain.Instance.Cursor = Cursors.Arrow;
        }
        #endregion
        #region On Set Current
        public override void OnSetCurrent()
        {
            WindowMain.Instance.Cursor = CustomCursors.CreateElement;
        }
        #endregion

        #region On Element Loaded
        /// <summary>
        /// Moves the grab point to the element's center once ActualWidth and ActualHeight are
        /// known. Subclasses call it from their Loaded handlers.
        /// </summary>
        protected void OnElementLoaded()
        {
            if (_mouseMode == MouseMode.DRAG)
            {
                _mousePosInElement = new Point(_pElm.ActualWidth / 2.0, _pElm.ActualHeight / 2.0);
            }
        }
        #endregion

        #region On Floor Leave
        /// <summary>
        /// The element is only hidden, and the subclasses' OnFloorEnter shows it again.
        /// </summary>
        public override void OnFloorLeave(Floor floor, MouseEventArgs e)
        {
            if (_pElm != null)
            {
                _pElm.Visibility = Visibility.Hidden;
            }
        }
        #endregion
        #region On Floor Mouse Left Up
        public override void OnFloorMouseLeftUp(Floor floor, MouseEventArgs e)
        {
            if (_pElm != null)
            {
                //
                // Done dragging
                //
                EndDrag();

                //
                // Validate target position
                //
                if (IsAllowedPositionOnCanvas(_pElm))
                {
                    //
                    // Finish
                    //
                    _pElm.Opacity = 1.0;
                    _pElm.ShowPortButtons();

                    floor.SelectPlotElement(_pElm);
                    OnElementPlaced();
                }
                else
                {
                    UnsetCurrentElement();
                }
            }

            FocusManager.SetFocusedElement(WindowMain.Instance, floor);

            EndTool();
        }
        #endregion

        public override void OnWindowMouseLeftUp(Window window, MouseEventArgs e)
        {
            UnsetCurrentElement();
            EndTool();
        }
        
        /// <summary>
        /// The override runs before the event, so subclasses can adjust the element before any
        /// handler sees it.
        /// </summary>
        private void OnElementPlaced()
        {
            OnElementPlacedOverride();
            ElementPlaced?.Invoke(_pElm, EventArgs.Empty);
        }

        protected virtual void OnElementPlacedOverride()
        {
        }
    }
}
