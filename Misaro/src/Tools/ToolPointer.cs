/*
 * Default tool for selecting, moving and deleting plot elements on the current floor. It works as
 * a small state machine over _mouseMode. A left press on empty floor starts a rubber-band
 * selection (SELECT), a left press on an element selects it and starts a drag (DRAG), and a
 * release returns to DEFAULT. While idle it also hands control to other tools. Hovering a
 * connector of the current cycle switches to the connection editor, and entering an element port
 * switches to the connection tool and forwards the event to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Misaro.Core;
using Misaro.Dialogs;
using Misaro.Plot;
using Misaro.Properties;
using Misaro.Utils;
using BelmeVan.Forms;
using System.Collections.Generic;
using System.Linq;

namespace Misaro.Tools
{
    public class ToolPointer : Tool
    {
        /// <summary>
        /// Rubber-band rectangle reused for every selection; _selectionStart is the floor position
        /// where the press began.
        /// </summary>
        Path _selection;
        Point _selectionStart;

        public ToolPointer()
            : base()
        {
            this.ToolType = MisaroToolType.POINTER;
            _mouseMode = MouseMode.DEFAULT;

            // Hit-test invisibility stops the rectangle from catching mouse events meant for
            // elements beneath it; aliased edges keep the one-pixel dashed border sharp.
            _selection = new Path()
            {
                Stroke = Brushes.Gray,
                StrokeThickness = 1,
                StrokeDashArray = DoubleCollection.Parse("6,2"),
                IsHitTestVisible = false
            };
            SolidColorBrush selectionBrush = new SolidColorBrush(Colors.AliceBlue);
            selectionBrush.Opacity = 0.5;
            _selection.Fill = selectionBrush;
            RenderOptions.SetEdgeMode(_selection, EdgeMode.Aliased);
        }

        /// <summary>
        /// Asks for confirmation once per element, and removes each element from the current floor
        /// only if the answer is Yes.
        /// </summary>
        private void RemoveSelectedPlotElements(List<PlotElement> pElms)
        {
            for (int i = 0; i < pElms.Count; i++)
            {
                RemovePlotElement(pElms[i]);
            }
        }

        private void RemovePlotElement(PlotElement pElm)
        {
            if (MsgBox.ShowQuestion(Resources.Question_DeleteElement, Resources.Caption_DeleteElement) == MsgBoxResult.Yes)
            {
                PlanManager.Instance.CurrentFloor.RemovePlotElement(pElm);
            }
        }

        public override void OnSetCurrent()
        {
            // The guard covers the tool being set before the window has loaded or before any floor
            // exists.
            if (WindowMain.Instance.IsLoaded && PlanManager.Instance.CurrentFloor != null)
            {
                PlanManager.Instance.CurrentFloor.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// A left release outside the floor during a drag ends the drag and puts the element back,
        /// which cancels the move.
        /// </summary>
        public override void OnWindowMouseLeftUp(Window window, MouseEventArgs e)
        {
            if (_mouseMode == MouseMode.DRAG)
            {
                EndDrag();
                ResetDragElementPosition();
            }
        }

        public override void OnFloorLeave(Floor floor, MouseEventArgs e)
        {
            if (_mouseMode == MouseMode.DRAG)
            {
                // During a drag, this cursor marks that the element cannot be dropped outside the
                // floor; OnFloorEnter clears the override.
                Mouse.OverrideCursor = Cursors.No;
            }
        }

        public override void OnFloorEnter(Floor floor, MouseEventArgs e)
        {
            if (_mouseMode == MouseMode.DRAG)
            {
                Mouse.OverrideCursor = null;
            }
        }

        public override void OnFloorMouseLeftDown(Floor floor, MouseEventArgs e)
        {
            // Every left press on the floor clears the selection first, even when Shift is held.
            floor.UnselectAllElements();

            if (_mouseMode == MouseMode.DEFAULT)
            {
                BeginSelect(floor, e);
            }
        }

        public override void OnFloorMouseMove(Floor floor, MouseEventArgs e)
        {
            base.OnFloorMouseMove(floor, e);

            Point pos = e.GetPosition(floor);

            if (_mouseMode == MouseMode.SELECT && _selection != null)
            {
                GeometryGroup geoGroup = new GeometryGroup();
                // Rect accepts its two corners in any order, so dragging up or to the left still
                // gives a valid rectangle.
                geoGroup.Children.Add(new RectangleGeometry(new Rect(_selectionStart, pos)));
                _selection.Data = geoGroup;
            }
            else if (_mouseMode == MouseMode.DEFAULT)
            {
                Path p = e.OriginalSource as Path;
                if (p != null)
                {
                    PlotConnector pConn = p.DataContext as PlotConnector;
                    if (pConn != null)
                    {
                        // Only connectors of the current cycle are editable, and the switch
                        // happens on hover, without a click.
                        if (pConn.Cycle == CoolingCycle.CurrentCycle)
                        {
                            PlanManager.Instance.CurrentToolType = MisaroToolType.EDIT_CONNECTION;
                            // CurrentTool is read back after the type is set, so the connector
                            // goes to the newly active tool.
                            ToolEditConnection tec = PlanManager.Instance.CurrentTool as ToolEditConnection;
                            if (tec != null)
                            {
                                tec.Connector = pConn;
                            }
                        }
                    }
                }
            }
        }

        public override void OnFloorMouseLeftUp(Floor floor, MouseEventArgs e)
        {
            if (_mouseMode == MouseMode.DRAG)
            {
                EndDrag();

                // Dropping at a position the canvas does not allow snaps the element back.
                if (!IsAllowedPositionOnCanvas(_pElm))
                {
                    ResetDragElementPosition();
                }
            }
            else if (_mouseMode == MouseMode.SELECT)
            {
                EndSelect(floor, e);
            }
        }

        public override void OnFloorProperties(Floor floor)
        {
            FloorPropertiesDialog dlg = new FloorPropertiesDialog(floor);
            dlg.ShowDialog();
        }

        public override void OnElementMouseLeftDown(Floor floor, PlotElement pElm, MouseEventArgs e)
        {
            if (_mouseMode == MouseMode.DEFAULT)
            {
                // The second argument is false only when Shift is the sole modifier held; Shift
                // together with Ctrl counts as not Shift.
                floor.SelectPlotElement(pElm, !(Keyboard.Modifiers == ModifierKeys.Shift));
                BeginDrag(pElm, e);
                e.Handled = true;
            }
        }

        public override void OnElementMouseRightDown(Floor floor, PlotElement pElm, MouseButtonEventArgs e)
        {
            if (_mouseMode == MouseMode.DEFAULT)
            {
                floor.SelectPlotElement(pElm);
            }
        }

        public override void OnElementEnter(Floor floor, PlotElement pElm, MouseEventArgs e)
        {
            base.OnElementEnter(floor, pElm, e);
            // Port buttons appear while idle or connecting, but tooltips are enabled only while
            // idle.
            if (_mouseMode == MouseMode.DEFAULT || _mouseMode == MouseMode.CONNECT)
            {
                pElm.ShowPortButtons();

                if (_mouseMode == MouseMode.DEFAULT)
                {
                    ToolTipService.SetIsEnabled(pElm, true);
                }
            }
        }

        public override void OnElementPortEnter(Floor floor, ConnectionPortEventArgs e)
        {
            if (_mouseMode == MouseMode.DEFAULT)
            {
                PlanManager.Instance.CurrentToolType = MisaroToolType.CONNECTION;
                // Forwarding the same event lets the connection tool react to the port the mouse
                // is already over.
                PlanManager.Instance.CurrentTool.OnElementPortEnter(floor, e);
            }
        }

        void BeginSelect(Floor floor, MouseEventArgs e)
        {
            _selectionStart = e.GetPosition(floor);
            // The rectangle is added to the floor only once and then reused on later selections.
            if (!floor.Children.Contains(_selection))
            {
                floor.Children.Add(_selection);
            }
            VisualHelper.ChangeZOrder(floor, _selection, true);
            _mouseMode = MouseMode.SELECT;
        }

        void EndSelect(Floor floor, MouseEventArgs e)
        {
            if (_mouseMode == MouseMode.SELECT)
            {
                // Holding Shift keeps the selection made so far, so the rectangle adds to it.
                if (Keyboard.Modifiers != ModifierKeys.Shift)
                {
                    floor.UnselectAllElements();
                }

                // HitTest returns a count and leaves the hits in HitTestHelper.HitTestVisuals,
                // which are then filtered to plot elements.
                if (HitTestHelper.HitTest(floor, _selection.RenderedGeometry, new System.Type[] { typeof(PlotElement) }) > 0)
                {
                    foreach (PlotElement pElm in HitTestHelper.HitTestVisuals.OfType<PlotElement>())
                    {
                        pElm.Selected = true;
                    }
                }

                if (floor.Children.Contains(_selection))
                {
                    floor.Children.Remove(_selection);
                }

                _mouseMode = MouseMode.DEFAULT;
                // Clearing the geometry means the next selection does not start with the previous
                // rectangle drawn.
                _selection.Data = new GeometryGroup();

                e.Handled = true;
            }
        }
    }
}
