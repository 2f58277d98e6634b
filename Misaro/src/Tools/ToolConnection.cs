/*
 * Lets the user draw a connection between two element ports and shows a preview of the route while
 * they do. Selecting a port in DEFAULT mode calls BeginConnect. If the port already has a
 * connection, BreakAndConnect first removes that connection and restarts from its other end.
 * BeginConnect puts a dashed line, a green vertex marker and a temporary path on the floor and
 * switches to CONNECT mode. In that mode, mouse moves reshape the path's last segment, clicks on
 * empty floor fix bend points into _vertices, and selecting a compatible port builds the
 * connector. A right click cancels. The CONNECT-mode handlers rely on _connectingPort and the path
 * segments that BeginConnect sets up.
 */
using Misaro.Core;
using Misaro.Input;
using Misaro.Plot;
using Misaro.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Misaro.Tools
{
    internal class ToolConnection : Tool
    {
        /// <summary>
        /// Preview line running from the source port to the cursor. It is not hit-test visible, so
        /// it never takes mouse input away from the ports and elements beneath it.
        /// </summary>
        private Line _connectorLine;
        /// <summary>
        /// Route preview that lives in floor.GizmoGeometry only between BeginConnect and
        /// EndConnect.
        /// </summary>
        private PathGeometry _tempPath;
        /// <summary>
        /// Single figure of the preview. StartPoint is the source port. Every segment before the
        /// last ends at a fixed bend, and the last segment is the pending one that follows the
        /// mouse.
        /// </summary>
        private PathFigure _tempPathFigure;
        /// <summary>
        /// 7×7 marker showing where the next bend would land. MoveVertex positions it through its
        /// Margin.
        /// </summary>
        private Rectangle _currentVertex;
        /// <summary>
        /// Bend points fixed by left clicks, in click order, and passed to ConnectTo when the
        /// connection is made. Their count also becomes the connector's Bends value.
        /// </summary>
        private List<Point> _vertices;
        /// <summary>
        /// Port where the current connection started. It stays null until the first BeginConnect
        /// and is not cleared by EndConnect.
        /// </summary>
        private ConnectionPort _connectingPort;

        public ToolConnection()
        {
            ToolType = MisaroToolType.CONNECTION;

            // The line and the marker are created once and reused for every connection.
            // BeginConnect adds them to the floor, and EndConnect removes them.
            _connectorLine = new Line
            {
                Stroke = Brushes.Gray,
                StrokeThickness = 1d,
                StrokeDashArray = DoubleCollection.Parse("6,2"),
                IsHitTestVisible = false
            };
            RenderOptions.SetEdgeMode(_connectorLine, EdgeMode.Unspecified);

            _tempPath = new PathGeometry();

            _tempPathFigure = new PathFigure();
            _currentVertex = new Rectangle
            {
                Width = 7.0,
                Height = 7.0,
                Fill = Brushes.LightGreen,
                Opacity = 1.0,
                IsHitTestVisible = false
            };
            RenderOptions.SetEdgeMode(_currentVertex, EdgeMode.Aliased);

            _vertices = new List<Point>();
        }

        /// <summary>
        /// Returns the application to the pointer tool. It leaves the preview visuals in place, so
        /// cancelling a connection calls EndConnect before this.
        /// </summary>
        private void EndTool()
        {
            ToolOptions = null;
            _pElm = null;
            PlanManager.Instance.CurrentToolType = MisaroToolType.POINTER;
        }

        /// <summary>
        /// A busy port is ignored here, and the mode stays unchanged.
        /// </summary>
        private void BeginConnect(ConnectionPort sourcePort)
        {
            // Establish new connections only
            if (sourcePort.Busy)
            {
                return;
            }

            //
            // Create new action
            //
            PlanManager.CreateNewAction();

            // The Contains checks keep the same UIElement from being added to the floor twice.
            Floor floor = PlanManager.Instance.CurrentFloor;
            UIElementCollection floorChildren = floor.Children;
            if (!floorChildren.Contains(_currentVertex))
            {
                floor.Children.Add(_currentVertex);
            }
            if (!floorChildren.Contains(_connectorLine))
            {
                floor.Children.Add(_connectorLine);
            }

            VisualHelper.ChangeZOrder(floor, _connectorLine, true);

            // The line starts with zero length at the port, and OnFloorMouseMove stretches its end
            // point.
            _connectorLine.X1 = sourcePort.Position.X;    
            _connectorLine.Y1 = sourcePort.Position.Y;
            _connectorLine.X2 = _connectorLine.X1;
            _connectorLine.Y2 = _connectorLine.Y1;
            _connectingPort = sourcePort;

            //
            // Mouse Mode
            //
            floor.Cursor = System.Windows.Input.Cursors.Cross;
            // From here on, the mouse and port handlers take their CONNECT branches.
            _mouseMode = MouseMode.CONNECT;


            //
            // Temporary path geometry
            //
            _tempPathFigure.Segments.Clear();

            // Clearing and re-adding the one reused figure leaves the geometry with exactly that
            // figure, with no segments left over from an earlier connection.
            _tempPath.Clear();
            _tempPath.Figures.Add(_tempPathFigure);
            if (!floor.GizmoGeometry.Children.Contains(_tempPath))
            {
                floor.GizmoGeometry.Children.Add(_tempPath);
            }

            _tempPathFigure.StartPoint = sourcePort.Position;
            // A zero-length first segment at the port becomes the pending segment that
            // UpdateCurrentVertex moves.
            _tempPathFigure.Segments.Add(new LineSegment(sourcePort.Position, true));


            MoveVertex(_currentVertex, sourcePort.Position);

            // A new list is assigned instead of clearing the old one, so any earlier list
            // instance, such as the one given to ConnectTo, is left unchanged.
            _vertices = new List<Point>();
        }

        /// <summary>
        /// Centers the rectangle on pos by offsetting its top-left margin by half its size. For
        /// example, pos (100,50) with a 7×7 rectangle gives a margin of (96.5, 46.5).
        /// </summary>
        private void MoveVertex(Rectangle r, Point pos)
        {
            r.Margin = new Thickness(pos.X - (r.Width / 2.0), pos.Y - (r.Height / 2.0), 0, 0);
        }

        /// <summary>
        /// Removes whichever preview parts are present, then restores the arrow cursor and DEFAULT
        /// mode. _vertices and _connectingPort keep their values until the next BeginConnect.
        /// </summary>
        private void EndConnect()
        {
            Floor floor = PlanManager.Instance.CurrentFloor;
            UIElementCollection floorChildren = floor.Children;

            if (_connectorLine != null && floorChildren.Contains(_connectorLine))
            {
                floorChildren.Remove(_connectorLine);
            }

            if (_tempPath != null && floor.GizmoGeometry.Children.Contains(_tempPath))
            {
                floor.GizmoGeometry.Children.Remove(_tempPath);
            }

            if (_tempPath != null && floorChildren.Contains(_currentVertex))
            {
                floorChildren.Remove(_currentVertex);
            }

            floor.Cursor = Cursors.Arrow;
            _mouseMode = MouseMode.DEFAULT;
        }

        /// <summary>
        /// Detaches the selected end of an existing connection. For a connection A→B with B
        /// selected, connectedPort is A, the connection is removed, and a new preview starts from A
        /// so the user can re-route that end.
        /// </summary>
        private void BreakAndConnect(ConnectionPort port)
        {
            //
            // Remember the port, that is connected
            //
            var connectedPort =  port.Connection.StartPort == port ? port.Connection.TargetPort : port.Connection.StartPort;

            //
            // Remove any existing connections
            //
            PlanManager.Instance.CurrentFloor.RemovePlotConnector(port.Connection);

            //
            // Start a new connection
            //
            BeginConnect(connectedPort);
        }

        /// <summary>
        /// Moves the pending endpoint to follow the cursor. In Free mode it snaps the cursor to the
        /// grid. Otherwise the route stays orthogonal: it measures from the last fixed bend (or
        /// from StartPoint when there are none) and keeps only the larger axis of movement. For
        /// example, from (10,10) with the cursor at (50,20), |dx| 40 is greater than |dy| 10,
        /// giving (50,10). A tie goes to the vertical branch. Orthogonal mode applies no grid
        /// snapping.
        /// </summary>
        private void UpdateCurrentVertex(Floor floor, Point currPos)
        {
            if (PlanManager.Instance.RouteType == ConnectionRouteType.Free)
            {
                
                Point newPos = floor.GetSnapToGridPosition(currPos);
                
                if (_tempPathFigure?.Segments.LastOrDefault() is LineSegment lastSegment)
                {
                    lastSegment.Point = newPos;
                }
                
                MoveVertex(_currentVertex, newPos);
            }
            else
            {
                if (_tempPathFigure.Segments.Count > 0)
                {
                    LineSegment last = _tempPathFigure.Segments[_tempPathFigure.Segments.Count - 1] as LineSegment;
                    if (last != null)
                    {
                        Point lastVertex = _vertices.Count == 0 ? _tempPathFigure.StartPoint : _vertices[_vertices.Count - 1];

                        Point newPos = Math.Abs(currPos.X - lastVertex.X) > Math.Abs(currPos.Y - lastVertex.Y) ?
                            new Point(currPos.X, lastVertex.Y) :
                            new Point(lastVertex.X, currPos.Y);

                        last.Point = newPos;
                        MoveVertex(_currentVertex, newPos);
                    }
                }
            }
        }

        public override void OnFloorMouseMove(Floor floor, MouseEventArgs e)
        {
            base.OnFloorMouseMove(floor, e);

            if (_mouseMode == MouseMode.CONNECT)
            {
                if (_connectorLine != null)
                {
                    var curPos = e.GetPosition(floor);

                    // The line ends one unit up and left of the cursor, while the marker follows
                    // the unshifted position passed below.
                    _connectorLine.X2 = curPos.X - 1;
                    _connectorLine.Y2 = curPos.Y - 1;


                    UpdateCurrentVertex(floor, curPos);
                }
            }
            
        }

        /// <summary>
        /// Fixes a bend only in CONNECT mode. In Free mode the snapped click point is stored and a
        /// new pending segment starts there. Otherwise the pending endpoint, already made
        /// orthogonal, is stored, and a new segment is re-aligned from the real mouse position. For
        /// example, with start (0,0) and the cursor at (40,5), the endpoint (40,0) becomes the
        /// bend, and the new segment then goes to (40,5).
        /// </summary>
        public override void OnFloorMouseLeftDown(Floor floor, MouseEventArgs e)
        {
            if (_mouseMode == MouseMode.CONNECT)
            {
                // Bends are added only when HitTestElementUnderPoint returns false for the click
                // position.
                if (!HitTestHelper.HitTestElementUnderPoint(floor, e.GetPosition(floor)))
                {
                    if (PlanManager.Instance.RouteType == ConnectionRouteType.Free)
                    {
                        if (_tempPathFigure?.Segments.LastOrDefault() is LineSegment)
                        {
                            Point currPos = floor.GetSnapToGridPosition(e.GetPosition(floor));
                            _tempPathFigure?.Segments.Add(new LineSegment(currPos, true));
                            _vertices.Add(currPos);

                            UpdateCurrentVertex(floor, currPos); //update the current pending vertex-position to from the actual mouse-position to this new vertex-position
                            return;
                        }
                    }

                    // Free mode also falls through to here if the last segment is not a
                    // LineSegment.
                    if (_tempPathFigure.Segments.Count > 0)
                    {
                        LineSegment last = _tempPathFigure.Segments[_tempPathFigure.Segments.Count - 1] as LineSegment;
                        if (last != null)
                        {
                            Point currPos = last.Point;
                            _tempPathFigure.Segments.Add(new LineSegment(currPos, true));
                            _vertices.Add(currPos);

                            UpdateCurrentVertex(floor, e.GetPosition(floor)); //update the current pending vertex-position to from the actual mouse-position to this new vertex-position
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cancels the connection without creating a connector. The event is marked handled, and
        /// the tool is switched back to the pointer.
        /// </summary>
        public override void OnFloorMouseRightUp(Floor floor, MouseEventArgs e)
        {
            if (_mouseMode == MouseMode.CONNECT)
            {
                e.Handled = true;
                EndConnect();
                EndTool();
            }
        }
        
        public override void OnElementEnter(Floor floor, PlotElement pElm, MouseEventArgs e)
        {
            base.OnElementEnter(floor, pElm, e);
            
            if (_mouseMode == MouseMode.DEFAULT ||
                _mouseMode == MouseMode.CONNECT)
            {
                pElm.ShowPortButtons();

                if (_mouseMode == MouseMode.CONNECT)
                {
                    pElm.Cursor = Cursors.Cross;
                    pElm.SetValue(ToolTipService.IsEnabledProperty, false);     //temporarily disable tool tip for this element while in connection mode
                }
            }
        }

        public override void OnElementPortEnter(Floor floor, ConnectionPortEventArgs e)
        {
            var port = e.Port;
            if (_mouseMode == MouseMode.DEFAULT)
            {
                // A busy port shows the Disconnect cursor because selecting it goes through
                // BreakAndConnect.
                port.Cursor = port.Busy ? CustomCursors.Disconnect : Cursors.Cross;
            }
            else if (_mouseMode == MouseMode.CONNECT) //Show/Hide "Connect/No Connect" cursor depending if the ports can be connected or not
            {
                // Uses the same CanConnect check as OnElementPortSelected, so the cursor matches
                // whether a click will connect. _connectingPort is set before the mode becomes
                // CONNECT.
                port.Cursor = _connectingPort.CanConnect(port) ? CustomCursors.Connect : CustomCursors.NoConnect;
            }
        }

        /// <summary>
        /// Leaving a port without selecting it in DEFAULT mode ends the tool. In CONNECT mode this
        /// handler does nothing.
        /// </summary>
        public override void OnElementPortLeave(Floor floor, ConnectionPortEventArgs e)
        {
            if (_mouseMode == MouseMode.DEFAULT)
            {
                PlanManager.Instance.CurrentFloor.Cursor = Cursors.Arrow;
                WindowMain.Instance.Cursor = Cursors.Arrow;
                EndTool();
            }
        }

        /// <summary>
        /// In CONNECT mode, a port that fails CanConnect is ignored, and the connection keeps
        /// waiting.
        /// </summary>
        public void OnElementPortSelected(Floor floor, ConnectionPortEventArgs e)
        {
            var port = e.Port;
            if (_mouseMode == MouseMode.DEFAULT)
            {
                if (port.HasConnection)
                {
                    BreakAndConnect(port);
                }
                else
                {
                    BeginConnect(port);
                }
            }
            else
            if (_mouseMode == MouseMode.CONNECT &&
                _connectingPort != null &&
                _connectingPort.CanConnect(port))
            {
                //
                // Connect to this port
                //
                PlanManager.CreateNewAction();

                // The connector receives the fixed bends, and its route type is copied from the
                // current global setting.
                var c = _connectingPort.ConnectTo(port, _vertices);
                c.RouteType = PlanManager.Instance.RouteType;

                if (_vertices.Any())
                {
                    c.DataPanel.Bends = _vertices.Count;
                }

                floor.AddPlotConnector(c);

                if (e.Port.ParentElement != null)
                {
                    e.Port.ParentElement.Cursor = Cursors.SizeAll;
                }

                // Returns to DEFAULT mode while the connection tool stays current. Only a right
                // click or leaving a port in DEFAULT mode calls EndTool.
                EndConnect();
            }

            // The mouse event is marked handled in every branch, even when the selection was
            // ignored, which stops further routed handlers from seeing it.
            if (e.MouseArgs != null) 
            {
                e.MouseArgs.Handled = true;
            }
        }
    }
}
