/*
 * Places a T-piece and, when it is dropped on an existing connector, splices it into that
 * connector. While the T-piece is dragged, GetIntersetionWithConnector looks for an enabled
 * connector whose path intersects the preview's hit area. The cursor switches between a move shape
 * and a pen shape to show whether one was found. On release the hit connector is removed and each
 * of its two former ends is reconnected to the nearest T-piece port. A tie-break stops both ends
 * from sharing one port, and the base class then completes the placement.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Misaro.Core;
using Misaro.Plot;

namespace Misaro.Tools
{
    class ToolTPiece : ToolCreateElement
    {
        public ToolTPiece() : base()
        {
            this.ToolType = MisaroToolType.TPIECE;
        }

        public override void OnFloorEnter(Floor floor, MouseEventArgs e)
        {
            if (_pElm == null)
            {
                Point pos = e.GetPosition(floor);

                _pElm = new PlotElementTPiece() as PlotElement;
                if (_pElm == null)
                {
                    EndTool();
                    return;
                }
                _pElm.X = pos.X - 10;
                _pElm.Y = pos.Y - 10;
                floor.AddPlotElement(_pElm);
                _pElm.Opacity = 0.5;

                _pElm.Loaded += new RoutedEventHandler(_pElm_Loaded);
                _mouseMode = MouseMode.DRAG;
                floor.Cursor = System.Windows.Input.Cursors.SizeAll;
            }
            _pElm.Visibility = Visibility.Visible;
        }

        public override void OnFloorMouseLeftUp(Floor floor, MouseEventArgs e)
        {
            // Nothing is placed if no preview was created.
            if(_pElm == null)
            {
                return;
            }

            PlotConnector connTmp = GetIntersetionWithConnector(floor);

            if(connTmp != null)
            {
                ConnectionPort startPortConnTmp = connTmp.StartPort;
                ConnectionPort targetPortConnTmp = connTmp.TargetPort;
                // The old connector is removed before reconnection so that its two ends can be
                // joined to the T-piece.
                floor.RemovePlotConnector(connTmp);

                PlotElementTPiece TElementTmp = _pElm as PlotElementTPiece;
                Point startConnCorner = new Point(Canvas.GetLeft(startPortConnTmp), Canvas.GetTop(startPortConnTmp));
                Point targetConnCorner = new Point(Canvas.GetLeft(targetPortConnTmp), Canvas.GetTop(targetPortConnTmp));
                // Each former end picks the nearest of the three T-piece ports, measured in floor
                // coordinates.
                ConnectionPort newStartPort = GetPortWithMinDistance(startPortConnTmp, new ConnectionPort[] { TElementTmp.PortIn, TElementTmp.PortOut1, TElementTmp.PortOut2 }, null);
                ConnectionPort newTargetPort = GetPortWithMinDistance(targetPortConnTmp, new ConnectionPort[] { TElementTmp.PortIn, TElementTmp.PortOut1, TElementTmp.PortOut2 }, null);

                // When both ends chose the same port, the end closer to that port keeps it and the
                // other end takes its nearest remaining port. For example, if both pick PortIn and
                // the start end is nearer to PortIn, start joins PortIn and target joins whichever
                // of PortOut1 and PortOut2 is closer to it.
                if (newStartPort == newTargetPort)
                {
                    if (GetPortWithMinDistance(newStartPort, new ConnectionPort[] { startPortConnTmp, targetPortConnTmp }, null) == startPortConnTmp)
                    {
                        floor.AddPlotConnector(startPortConnTmp.ConnectTo(newStartPort));
                        ConnectionPort excludePort = GetPortWithMinDistance(targetPortConnTmp, new ConnectionPort[] { TElementTmp.PortIn, TElementTmp.PortOut1, TElementTmp.PortOut2 }, new ConnectionPort[] { newStartPort });
                        floor.AddPlotConnector(targetPortConnTmp.ConnectTo(excludePort));
                    }
                    else
                    {
                        floor.AddPlotConnector(targetPortConnTmp.ConnectTo(newStartPort));
                        ConnectionPort excludePort = GetPortWithMinDistance(startPortConnTmp, new ConnectionPort[] { TElementTmp.PortIn, TElementTmp.PortOut1, TElementTmp.PortOut2 }, new ConnectionPort[] { newStartPort });
                        floor.AddPlotConnector(startPortConnTmp.ConnectTo(excludePort));
                    }
                }
                else
                {
                    floor.AddPlotConnector(startPortConnTmp.ConnectTo(newStartPort));
                    floor.AddPlotConnector(targetPortConnTmp.ConnectTo(newTargetPort));
                }

            }

            // Runs after any splice, and also when no connector was hit.
            base.OnFloorMouseLeftUp(floor, e);
        }

        ConnectionPort GetPortWithMinDistance(ConnectionPort pReference, ConnectionPort[] ports, ConnectionPort[] excludedPorts)
        {
            ConnectionPort minDistance = null;
            // Port positions are relative to their parent element, so the element's Canvas offset
            // is added to get floor coordinates.
            Point pRef = new Point(Canvas.GetLeft(pReference.ParentElement) + pReference.Position.X, Canvas.GetTop(pReference.ParentElement) + pReference.Position.Y);
            // A value of -1 marks that no candidate has been taken yet.
            double distance = -1;

            for(int idx = 0; idx < ports.Length; idx++)
            {
                ConnectionPort port = ports[idx];
                Point p = new Point(Canvas.GetLeft(port.ParentElement) + port.Position.X, Canvas.GetTop(port.ParentElement) + port.Position.Y);

                double distanceTmp = Utils.MeasureHelper.minimumDistanceBetweenPoints(pRef, p);
                // The strict comparison keeps the earlier port on a tie. Excluded ports are
                // skipped, and the result is null if ports is empty or every port is excluded.
                if(distanceTmp < distance || distance == -1)
                {
                    if (excludedPorts != null && excludedPorts.Contains(port))
                        continue;

                    minDistance = port;
                    distance = distanceTmp;
                }
            }

            return minDistance;
        }

        public override void OnFloorMouseMove(Floor floor, MouseEventArgs e)
        {
            base.OnFloorMouseMove(floor, e);

            if(_pElm != null && _mouseMode == MouseMode.DRAG)
            {
                // Cursors change only when switching between the move and pen shapes, so the pen
                // shows while a connector lies under the preview.
                if(GetIntersetionWithConnector(floor) == null)
                {
                    if(_pElm.Cursor == System.Windows.Input.Cursors.Pen)
                    {
                        _pElm.Cursor = System.Windows.Input.Cursors.SizeAll;
                        floor.Cursor = System.Windows.Input.Cursors.SizeAll;
                    }
                }
                else
                {
                    if(_pElm.Cursor == System.Windows.Input.Cursors.SizeAll)
                    {
                        _pElm.Cursor = System.Windows.Input.Cursors.Pen;
                        floor.Cursor = System.Windows.Input.Cursors.Pen;
                    }
                }
            }
        }

        PlotConnector GetIntersetionWithConnector(Floor floor)
        {
            // Only enabled connectors are checked, and the first match is returned.
            foreach (PlotConnector connTmp in floor.PlotConnectors.Where(c => c.IsPlotEnabled))
            {
                // Intersects means the path and the hit area overlap only partly; a path lying
                // fully inside the area, or fully containing it, does not count.
                if (connTmp.ConnectorPath.Data != null && connTmp.ConnectorPath.Data.FillContainsWithDetail(_pElm.HitTestArea) == System.Windows.Media.IntersectionDetail.Intersects)
                {
                    // Besides finding the connector, this also switches the cursors to the pen, so
                    // callers on the mouse-move path see the change at once.
                    if(_pElm.Cursor == System.Windows.Input.Cursors.SizeAll)
                    {
                        _pElm.Cursor = System.Windows.Input.Cursors.Pen;
                        floor.Cursor = System.Windows.Input.Cursors.Pen;
                    }
                    return connTmp;
                }
            }

            return null;
        }

        private void _pElm_Loaded(object sender, RoutedEventArgs e)
        {
            PlotElement pElm = sender as PlotElement;
            if (pElm != null)
            {
                // Detaching on the first Loaded event limits OnElementLoaded to one call per
                // T-piece.
                pElm.Loaded -= new RoutedEventHandler(_pElm_Loaded);
            }
            OnElementLoaded();
        }
    }
}
