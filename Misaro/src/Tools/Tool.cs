using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Misaro.Core;
using Misaro.Plot;
using Misaro.Tracing;
using System.Linq;
using Misaro.Data;
using Misaro.Properties;
using Misaro.Utils;

namespace Misaro.Tools
{
    /// <summary>
    /// Base for tools for editing a plan.
    /// </summary>
    public abstract class Tool : IDisposable
    {
        public MisaroToolType ToolType;
        public object ToolOptions;
        protected MouseMode _mouseMode = MouseMode.DEFAULT;
        protected PlotElement _pElm;

        protected Point _mousePosInElement;
        // used only to check if any changes have been made
        protected Point _dragStartPos;

        public PlotElement CurrentElement
        {
            get { return _pElm; }
            set { _pElm = value; }
        }

        /// <summary>
        /// Takes the element off the current floor but leaves _pElm pointing at it, so callers that
        /// need the field cleared must do that themselves; does nothing when no element is current.
        /// </summary>
        protected void UnsetCurrentElement()
        {
            if (_pElm != null)
                PlanManager.Instance.CurrentFloor.RemovePlotElement(_pElm);
        }

        public virtual void BeginAction() { }

        /// <summary>
        /// Records the cursor's offset inside the element and its start position before switching
        /// to DRAG mode, so that OnFloorMouseMove moves the element by that offset and EndDrag or
        /// ResetDragElementPosition can compare against or restore the start position.
        /// </summary>
        protected void BeginDrag(PlotElement pElm, MouseEventArgs e)
        {
            _pElm = pElm;

            Point mousePos = e.GetPosition(PlanManager.Instance.CurrentFloor);
            // Example: a click at (130, 85) on an element at (100, 60) stores (30, 25); moving the
            // mouse to (200, 150) then places the element at (170, 125) before snapping.
            _mousePosInElement = new Point(mousePos.X - pElm.X, mousePos.Y - pElm.Y);
            _dragStartPos = new Point(pElm.X, pElm.Y);
            _pElm.HidePortButtons();
            _pElm.IsDragging = true;
            _mouseMode = MouseMode.DRAG;
        }

        /// <summary>
        /// Requires _pElm to be set, since it is used without a null check.
        /// </summary>
        protected void EndDrag()
        {
            _mouseMode = MouseMode.DEFAULT;
            Mouse.OverrideCursor = null;

            _pElm.ShowPortButtons();
            _pElm.IsDragging = false;

            // The plan counts as changed only if either axis moved by more than 0.01, so a click
            // without movement does not flag it; a start at (100, 60) and an end at (100, 60.005)
            // leaves the flag untouched.
            if ((Math.Abs(_pElm.X - _dragStartPos.X) > 0.01) || (Math.Abs(_pElm.Y - _dragStartPos.Y) > 0.01))
                PlanManager.Instance.IsChangedPlan = true;
        }

        protected bool IsAllowedPositionOnCanvas(PlotElement pElm)
        {
            // Hit-tests the floor inside the element's hit-test area, keeping only PlotElement
            // hits; the result is true (allowed) when every hit is the element itself, allows
            // overlap, or has a rectangle that does not intersect. With no hits at all, All
            // returns true.
            bool isOverlapping = HitTestHelper.HitTestWithResults(PlanManager.Instance.CurrentFloor,
                                                pElm.HitTestArea, new[] { typeof(PlotElement) })
                                                .OfType<PlotElement>()
                                                .All(hit => hit == pElm || hit.CanOverlap || !hit.HitTestAreaRect.IntersectsWith(pElm.HitTestAreaRect));

            return isOverlapping;
        }
        /// <summary>
        /// Puts the element back at the position recorded by BeginDrag and redraws its connections;
        /// it changes neither _mouseMode nor IsDragging, so ending the drag is still left to the
        /// caller.
        /// </summary>
        protected void ResetDragElementPosition()
        {
            if (_pElm != null)
            {
                _pElm.X = _dragStartPos.X;
                _pElm.Y = _dragStartPos.Y;
                _pElm.HidePortButtons();

                _pElm.UpdateLayout();
                _pElm.UpdateConnections(true, false);
            }
        }

        public virtual void OnSetCurrent()
        {
        }

        public virtual void OnUnsetCurrent()
        {
        }

        public virtual void OnWindowMouseLeftDown(Window window, MouseEventArgs e)
        {
        }

        public virtual void OnWindowMouseLeftUp(Window window, MouseEventArgs e)
        {
        }

        public virtual void OnWindowKeyUp(Window window, KeyEventArgs e)
        {
        }

        public virtual void OnToolBarEnter(UIElement toolbar, MouseEventArgs e)
        {
        }

        public virtual void OnToolBarLeave(UIElement toolbar, MouseEventArgs e)
        {
        }

        public virtual void OnFloorEnter(Floor floor, MouseEventArgs e)
        {
        }

        public virtual void OnFloorLeave(Floor floor, MouseEventArgs e)
        { }

        /// <summary>
        /// Moves only while in DRAG mode with a current element: the stored offset is subtracted
        /// from the cursor, the result is snapped to the grid, and connections follow.
        /// </summary>
        public virtual void OnFloorMouseMove(Floor floor, MouseEventArgs e)
        {
            if (_mouseMode == MouseMode.DRAG && _pElm != null)
            {
                Point mousePos = e.GetPosition(floor);
                double xPos = mousePos.X - _mousePosInElement.X;
                double yPos = mousePos.Y - _mousePosInElement.Y;

                Point snapPos = floor.GetSnapToGridPosition(new Point(xPos, yPos));
                _pElm.X = snapPos.X;
                _pElm.Y = snapPos.Y;
                _pElm.UpdateConnections(true, false);

                // The overlap check runs after the snapped position has been applied, so an
                // overlapping element stays where it is; only the warning and the No cursor signal
                // this, and the cursor switches back to SizeAll once the position is allowed
                // again.
                bool isPositionAllowed = IsAllowedPositionOnCanvas(_pElm);
                if (!isPositionAllowed)
                {
                    PointerMessage.SetMessage(Resources.Warning_ElementsMustNotOverlap, Resources.Title_OverlappingElements);
                    _pElm.Cursor = Cursors.No;
                    return;
                }
                else if (_pElm.Cursor == Cursors.No)
                {
                    _pElm.Cursor = Cursors.SizeAll;
                }
            }
        }

        public virtual void OnFloorProperties(Floor floor)
        {
        }

        public virtual void OnFloorMouseLeftDown(Floor floor, MouseEventArgs e)
        {
        }

        public virtual void OnFloorMouseLeftUp(Floor floor, MouseEventArgs e)
        {
            // Only a release directly on the empty floor clears the selection; a release over an
            // element arrives with a different original source.
            if (e.OriginalSource == floor)
            {
                floor.UnselectAllElements();
            }
        }

        public virtual void OnFloorMouseRightUp(Floor floor, MouseEventArgs e)
        {
        }

        public virtual void OnElementMouseLeftDown(Floor floor, PlotElement pElm, MouseEventArgs e)
        {
        }

        public virtual void OnElementMouseLeftUp(Floor floor, PlotElement pElm, MouseEventArgs e)
        {
        }
        public virtual void OnElementMouseRightDown(Floor floor, PlotElement pElm, MouseButtonEventArgs e)
        {
        }

        public virtual void OnElementDoubleClick(Floor floor, PlotElement pElm, MouseEventArgs e)
        {
        }

        public virtual void OnElementEnter(Floor floor, PlotElement pElm, MouseEventArgs e)
        {
            // The move cursor is shown only while no drag is in progress.
            if (_mouseMode == MouseMode.DEFAULT)
                pElm.Cursor = Cursors.SizeAll;
        }

        public virtual void OnElementLeave(Floor floor, PlotElement pElm, MouseEventArgs e)
        {
            pElm.HidePortButtons();
        }

        public virtual void OnElementPortEnter(Floor floor, ConnectionPortEventArgs e)
        {
        }

        public virtual void OnElementPortLeave(Floor floor, ConnectionPortEventArgs e)
        {
        }

        public virtual void Dispose()
        {
        }
    }
    /// <summary>
    /// Tool for creating BC controller elements.
    /// </summary>
    internal class ToolBC : ToolCreateElement
    {
        public ToolBC()
        {
            ToolType = MisaroToolType.BC_CONTROLLER;
        }
        /// <summary>
        /// The element is created on the first floor entry only; later entries just make the
        /// existing element visible again.
        /// </summary>
        public override void OnFloorEnter(Floor floor, MouseEventArgs e)
        {
            if (_pElm == null)
            {
                Point pos = e.GetPosition(floor);
                BCData bcData = ToolOptions as BCData;
                if (bcData != null)
                {
                    CoolingCycle cycle = CoolingCycle.CurrentCycle;
                    // Master and Slave choose the Hbc or BC variant by SystemType, while Standard
                    // and any unlisted BCType create a standard BC element.
                    switch (bcData.BCType)
                    {
                        case BCData.BCDataType.Master:
                            _pElm = bcData.SystemType == BCData.BcSystemType.Hbc
                                ? new PlotElementMasterHbc(cycle, bcData)
                                : new PlotElementMasterBC(cycle, bcData);
                            break;
                        case BCData.BCDataType.Slave:
                            _pElm = bcData.SystemType == BCData.BcSystemType.Hbc
                                ? new PlotElementSlaveHbc(cycle, bcData)
                                : new PlotElementSlaveBC(cycle, bcData);
                            break;
                        case BCData.BCDataType.Standard:
                        default:
                            _pElm = new PlotElementStandardBC(cycle, bcData);
                            break;
                    }
                }

                // Happens when ToolOptions is not BCData; the early return also keeps the
                // Visibility line below from running on a null element.
                if (_pElm == null)
                {
                    EndTool();
                    return;
                }

                // Places the element's top-left corner 10 units up and left of the cursor, e.g. a
                // cursor at (200, 150) gives (190, 140). _mousePosInElement is not set here, so
                // the next moves use its current value, which is (0, 0) in a new tool.
                _pElm.X = pos.X - 10d;
                _pElm.Y = pos.Y - 10d;
                floor.AddPlotElement(_pElm);

                // The element is semi-transparent and the mode is DRAG, so the base
                // OnFloorMouseMove carries the new element with the cursor.
                _pElm.Opacity = 0.5;
                _pElm.Loaded += _pElm_Loaded;
                _mouseMode = MouseMode.DRAG;

                floor.Cursor = Cursors.SizeAll;
            }

            _pElm.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// The handler removes itself before calling OnElementLoaded, so a later Loaded event on
        /// the same element, which WPF raises again whenever the element is re-added to the visual
        /// tree, does not repeat the call.
        /// </summary>
        private void _pElm_Loaded(object sender, RoutedEventArgs e)
        {
            PlotElement pElm = sender as PlotElement;
            if (pElm != null)
            {
                pElm.Loaded -= _pElm_Loaded;
            }

            OnElementLoaded();
        }
    }
}
