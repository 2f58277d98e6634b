/*
 * Draws and styles the on-screen pipe between two connection ports of plot elements. It turns port
 * positions, element bounds and optional user vertices into a polyline, renders that as WPF Path
 * geometry, and keeps a data panel showing length, bends and diameters placed on the route.
 * ConstructConnector does the main work: it routes either freely through the user vertices or
 * orthogonally via AddAutoSegments, which rotates each layout so that
 * AddAutoSegmentPointsToTheRight only has to handle a target lying to the right. StraightenPoints
 * then removes redundant points before the geometry, the data panel, the offset paths of dependent
 * connections and, optionally, the automatic length are updated. The three paths are created
 * lazily, and the data panel's Loaded and LengthChanged events trigger rebuilds. A static
 * bulk-action id limits each connector to one rebuild or restyle per batch, and Cleanup detaches
 * the connector from the plan manager's scale event.
 */
using BelmeVan.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

using Misaro.Core;
using Misaro.Data;
using Misaro.Data.Helpers;
using Misaro.Media;
using Misaro.Utils;

namespace Misaro.Plot
{
    /// <summary>
    /// Besides implementing IPipe, the connector registers itself as the Connection of both ports
    /// when it is constructed, so either port can reach it.
    /// </summary>
    public class PlotConnector : IPipe
    {
        /// <summary>
        /// Base stroke widths in unscaled plot units; GetPipeThickness divides them by the plot
        /// scale when zoomed in, and a selected pipe uses the thinner selected width.
        /// </summary>
        private const double PIPE_THICKNESS = 3;
        private const double PIPE_THICKNESS_PRINT = 3;
        private const double PIPE_THICKNESS_SELECTED = 1;

        /// <summary>
        /// Stroke brushes picked by UpdatePathStyle and UpdatePrintStyle: normal, water system,
        /// disabled and print.
        /// </summary>
        private readonly Brush PATH_STROKE = Brushes.SteelBlue;
        private readonly Brush WATER_PATH_STROKE = Brushes.MediumAquamarine;
        private readonly Brush PATH_STROKE_DISABLED = Brushes.LightGray;
        private readonly Brush PATH_STROKE_PRINT = Brushes.Black;

        /// <summary>
        /// Lazily created visuals: the visible pipe, a wide transparent copy sharing its geometry
        /// for hit testing, and one path holding the offset lines of all dependent connections.
        /// </summary>
        private Path _connectorPath;
        private Path _hitTestPath;
        private Path _dependentsPath;

        private bool _isPlotEnabled = true;
        private bool _isPlotVisible = true;

        /// <summary>
        /// Public fields, not properties; ConstructConnector reads their Position, Direction,
        /// AdditionalDistance and ParentElement every time it rebuilds, so they must both be set
        /// before any rebuild.
        /// </summary>
        public ConnectionPort StartPort = null;
        public ConnectionPort TargetPort = null;

        private PlotConnectorDataPanel _dataPanel;
        /// <summary>
        /// Points the user placed between the ports; orthogonal routing passes through them and
        /// free routing joins them with straight lines.
        /// </summary>
        private List<Point> _userVertices = null;
        /// <summary>
        /// Diameter values shown in the data panel; the DiameterGas, DiameterGasHigh and
        /// DiameterLiquid properties read and write its members directly.
        /// </summary>
        private DiameterSet _diameters;
        private bool _isPrintEnabled = false;

        /// <summary>
        /// Each entry holds the two ports, the pipe, the isConnectionPart flag, an optional data
        /// panel and an owner id. ConstructConnector draws one offset line per entry into
        /// DependentsPaths and copies this connector's Length onto the entry's pipe.
        /// </summary>
        private List<Tuple<ConnectionPort, ConnectionPort, IPipe, bool, PlotConnectorDataPanel, uint>> _dependantConnections;
        private PipeSystemType _pipeSystemType;
        /// <summary>
        /// Selection and invalid state each feed into UpdatePathStyle; setting either restyles the
        /// pipe immediately.
        /// </summary>
        private bool _isInvalid;
        private bool _isSelected;
        /// <summary>
        /// Bulk-action ids this connector has already processed; CurrentActionHandled adds to it
        /// and checks it.
        /// </summary>
        private readonly HashSet<Guid> _bulkActionIds = new HashSet<Guid>();

        /// <summary>
        /// Static event shared by all connectors and raised with a null sender, so listeners learn
        /// only that some pipe length changed.
        /// </summary>
        public static event EventHandler<EventArgs> LengthChanged;

        public PipeSystemType PipeSystemType
        {
            get => _pipeSystemType;
            set
            {
                // The value is forwarded to the data panel as well; UpdatePathStyle reads it to
                // choose the water brush.
                _pipeSystemType = value;
                DataPanel.PipeSystemType = _pipeSystemType;
            }
        }

        /// <summary>
        /// Chooses between orthogonal auto-routing and free straight segments in ConstructConnector
        /// and changes how AlignDataPanel places the panel.
        /// </summary>
        public ConnectionRouteType RouteType { get; internal set; }

        /// <summary>
        ///   Construct path
        /// </summary>
        public PlotConnector(ConnectionPort startPort, ConnectionPort targetPort, List<Point> vertices, ConnectionRouteType routeType = ConnectionRouteType.Orthogonal)
        {
            // A fresh Guid per instance; Uid has no setter, so it never changes after
            // construction.
            Uid = Guid.NewGuid();

            RouteType = routeType;

            StartPort = startPort;
            TargetPort = targetPort;

            // Both ports point back to this connector from now on, so code that starts from a port
            // can find this pipe.
            StartPort.Connection = this;
            TargetPort.Connection = this;

            // Any length change in the panel rebuilds the route and raises the static
            // LengthChanged event; Cleanup removes this handler again.
            DataPanel.LengthChanged += DataPanel_LengthChanged;

            // Subscribing to the singleton keeps this connector referenced until Cleanup
            // unsubscribes it.
            PlanManager.Instance.PlotScaleChanged += OnPlotScaleChanged;

            UserVertices = vertices;

            // A gas-high diameter of -1 means that value is absent; HasDiameterGasHigh tests
            // exactly for -1.
            DiameterGas = 0;
            DiameterLiquid = 0;
            DiameterGasHigh = -1;

            // The first build waits for the panel's Loaded event, because AlignDataPanel uses the
            // panel's ActualWidth and ActualHeight, which WPF sets only after layout.
            DataPanel.Loaded += DataPanel_Loaded;
        }

        /// <summary>
        /// Berechnet die Pipe-Dicke unter Berücksichtigung des aktuellen Skalierungsfaktors und ob ausgewählt.
        /// </summary>
        private double GetPipeThickness()
        {
            // The result never exceeds the base width and shrinks when zoomed in. With a base of 3
            // at plot scale 2 it is min(3, 1.5) = 1.5; at scale 0.5 it is min(3, 6) = 3.
            double t = IsSelected ? PIPE_THICKNESS_SELECTED : PIPE_THICKNESS;
            return Math.Min(t, t / PlanManager.Instance.PlotScale);
        }

        /// <summary>
        /// Fügt automatische Verbindungssegmente basierend auf Elementgrenzen und Anschlussrichtungen hinzu.
        /// </summary>
        private List<Point> AddAutoSegments(Point pStart, Point pEnd,
            Rect boundaryStart, Rect boundaryEnd,
            Direction dirStart, Direction dirEnd,
            double addStartOffset, double addEndOffset)
        {
            // Rect is a value type, so inflating the parameters widens only the local copies by
            // each port's extra distance, and the route keeps that margin around both elements.
            boundaryStart.Inflate(addStartOffset, addStartOffset);
            boundaryEnd.Inflate(addEndOffset, addEndOffset);

            // When the target box lies entirely to the right of the start box, no rotation is
            // needed.
            if (boundaryEnd.Left >= boundaryStart.Right)
            {
                return AddAutoSegmentPointsToTheRight(
                    pStart, pEnd,
                    boundaryStart, boundaryEnd,
                    dirStart, dirEnd);
            }

            else
            {
                // Rotation centre is the middle of the box enclosing both rectangles, rounded to
                // whole units. Quarter turns about an integer centre map integer coordinates to
                // integer coordinates, so routes keep their pixel grid.
                Point p = new Point(Math.Round((Math.Min(boundaryStart.Left, boundaryEnd.Left) + Math.Max(boundaryStart.Right, boundaryEnd.Right)) / 2),
                                  Math.Round((Math.Min(boundaryStart.Top, boundaryEnd.Top) + Math.Max(boundaryStart.Bottom, boundaryEnd.Bottom)) / 2));

                RotateTransform rt = new RotateTransform();

                Matrix m;

                List<Point> vertices;

                // Target above the start box: a 90-degree clockwise turn (WPF angles are clockwise
                // with y pointing down) moves it to the right. Points, boxes and port directions
                // are rotated together, and the result is turned back by -90.
                if (boundaryEnd.Bottom <= boundaryStart.Top)
                {
                    rt.Angle = 90.0;
                    rt.CenterX = p.X;
                    rt.CenterY = p.Y;

                    m = new Matrix();
                    m.RotateAt(90.0, p.X, p.Y);
                    // Rect.Transform returns the axis-aligned bounding box of the transformed
                    // rectangle; after a quarter turn that is exactly the rotated box.
                    boundaryStart.Transform(m);
                    boundaryEnd.Transform(m);

                    vertices = AddAutoSegmentPointsToTheRight(
                        rt.Transform(pStart), rt.Transform(pEnd),
                        boundaryStart, boundaryEnd,
                        TransformHelper.RotateDirection(dirStart, Rotation.Rotate90), TransformHelper.RotateDirection(dirEnd, Rotation.Rotate90));

                    rt.Angle = -90.0;
                }

                else if (boundaryEnd.Top >= boundaryStart.Bottom)
                {
                    rt.Angle = 270.0;
                    rt.CenterX = p.X;
                    rt.CenterY = p.Y;

                    m = new Matrix();
                    m.RotateAt(270.0, p.X, p.Y);
                    boundaryStart.Transform(m);
                    boundaryEnd.Transform(m);

                    vertices = AddAutoSegmentPointsToTheRight(
                        rt.Transform(pStart), rt.Transform(pEnd),
                        boundaryStart, boundaryEnd,
                        TransformHelper.RotateDirection(dirStart, Rotation.Rotate270), TransformHelper.RotateDirection(dirEnd, Rotation.Rotate270));

                    rt.Angle = 90.0;
                }

                else
                {
                    rt.Angle = 180.0;
                    rt.CenterX = p.X;
                    rt.CenterY = p.Y;

                    m = new Matrix();
                    m.RotateAt(180.0, p.X, p.Y);
                    boundaryStart.Transform(m);
                    boundaryEnd.Transform(m);

                    vertices = AddAutoSegmentPointsToTheRight(
                        rt.Transform(pStart), rt.Transform(pEnd),
                        boundaryStart, boundaryEnd,
                        TransformHelper.RotateDirection(dirStart, Rotation.Rotate180), TransformHelper.RotateDirection(dirEnd, Rotation.Rotate180));

                    rt.Angle = 180.0;
                }

                // The rotation undoing the earlier turn is applied in place to every computed
                // vertex, so callers receive points in plot coordinates.
                for (int i = 0; i < vertices.Count; i++)
                {
                    vertices[i] = rt.Transform(vertices[i]);
                }

                return vertices;
            }
        }

        /// <summary>
        /// Builds the corner points of an orthogonal route when the target lies to the right of the
        /// start. The start point itself is not included, while the target point is, so callers
        /// must add the start. First the exit point on the inflated start box and the entry point
        /// on the inflated end box are fixed from the port directions. Then each start/end
        /// direction pair adds the corners needed to go around the boxes. Repeated points are left
        /// for StraightenPoints to remove.
        /// </summary>
        private List<Point> AddAutoSegmentPointsToTheRight(Point pStart, Point pEnd, Rect boundaryStart, Rect boundaryEnd, Direction dirStart, Direction dirEnd)
        {
            List<Point> vertices = new List<Point>();

            double xStart, yStart;

            // An unspecified start direction emits no exit point and is later routed like a
            // right-facing port.
            if (dirStart == Direction.Unspecified)
            {
                xStart = pStart.X;
                yStart = pStart.Y;
            }
            else
            {
                switch (dirStart)
                {
                    // The exit point is moved along the port's axis onto the matching side of the
                    // inflated start box, keeping the port's other coordinate.
                    case Direction.Left:
                        xStart = boundaryStart.Left;
                        yStart = pStart.Y;
                        break;
                    case Direction.Top:
                        xStart = pStart.X;
                        yStart = boundaryStart.Top;
                        break;
                    case Direction.Right:
                        xStart = boundaryStart.Right;
                        yStart = pStart.Y;
                        break;
                    case Direction.Bottom:
                        xStart = pStart.X;
                        yStart = boundaryStart.Bottom;
                        break;
                    default:
                        xStart = pStart.X;
                        yStart = pStart.Y;
                        break;
                }
                // The exit point is only added when a direction is known; the entry point is
                // appended at the very end, after the corners.
                vertices.Add(new Point(xStart, yStart));
            }

            double xEnd, yEnd;

            if (dirEnd == Direction.Unspecified)
            {
                xEnd = pEnd.X;
                yEnd = pEnd.Y;
            }
            else
            {
                switch (dirEnd)
                {
                    case Direction.Left:
                        xEnd = boundaryEnd.Left;
                        yEnd = pEnd.Y;
                        break;
                    case Direction.Top:
                        xEnd = pEnd.X;
                        yEnd = boundaryEnd.Top;
                        break;
                    case Direction.Right:
                        xEnd = boundaryEnd.Right;
                        yEnd = pEnd.Y;
                        break;
                    case Direction.Bottom:
                        xEnd = pEnd.X;
                        yEnd = boundaryEnd.Bottom;
                        break;
                    default:
                        xEnd = pEnd.X;
                        yEnd = pEnd.Y;
                        break;
                }
            }

            // Start port faces left while the target lies to the right, so the route has to go
            // around the start box first.
            if (dirStart == Direction.Left)
            {
                if (dirEnd == Direction.Right)
                {
                    // The boxes do not overlap vertically, so one horizontal run along the nearer
                    // horizontal edge of the end box reaches its right side.
                    if (boundaryStart.Top >= boundaryEnd.Bottom)
                    {
                        // Startbox ist unter dem Endbox.

                        yStart = boundaryEnd.Bottom;
                        vertices.Add(new Point(xStart, yStart));
                        vertices.Add(new Point(boundaryEnd.Right, yStart));
                    }

                    else if (boundaryStart.Bottom <= boundaryEnd.Top)
                    {
                        // Startbox ist über dem Endbox.

                        yStart = boundaryEnd.Top;
                        vertices.Add(new Point(xStart, yStart));
                        vertices.Add(new Point(boundaryEnd.Right, yStart));
                    }

                    else
                    {
                        // Boxes overlap vertically: the four sums weigh leaving the start box over
                        // its top or bottom against entering the end box over its top or bottom,
                        // and the smallest picks the route. For example, yStart 20, start box
                        // 0..50, yEnd 30, end top 10 gives sums 40, 40, 50, 50; IndexOf returns
                        // the first minimum, index 0.
                        double h1 = yStart - boundaryStart.Top;
                        double h2 = boundaryStart.Bottom - yStart;
                        double h3 = yEnd - boundaryEnd.Top;
                        double h4 = boundaryStart.Bottom - yEnd;
                        List<double> links = new List<double>
                        {
                            h1 + h3,
                            h1 + h4,
                            h2 + h3,
                            h2 + h4
                        };
                        var index = links.IndexOf(links.Min());

                        switch (index)
                        {
                            // Case 0 runs above both boxes, case 3 below both; cases 1 and 2 leave
                            // on one side of the start box and wrap around the left of the end box
                            // to the other side.
                            case 0:
                                {
                                    yStart = Math.Min(boundaryStart.Top, boundaryEnd.Top);
                                    vertices.Add(new Point(xStart, yStart));
                                    vertices.Add(new Point(boundaryEnd.Right, yStart));
                                } break;
                            case 1:
                                {
                                    yStart = boundaryStart.Top;
                                    vertices.Add(new Point(xStart, yStart));
                                    vertices.Add(new Point(boundaryEnd.Left, yStart));
                                    vertices.Add(new Point(boundaryEnd.Left, boundaryEnd.Bottom));
                                    vertices.Add(new Point(boundaryEnd.Right, boundaryEnd.Bottom));
                                } break;
                            case 2:
                                {
                                    yStart = boundaryStart.Bottom;
                                    vertices.Add(new Point(xStart, yStart));
                                    vertices.Add(new Point(boundaryEnd.Left, yStart));
                                    vertices.Add(new Point(boundaryEnd.Left, boundaryEnd.Top));
                                    vertices.Add(new Point(boundaryEnd.Right, boundaryEnd.Top));
                                } break;
                            case 3:
                                {
                                    yStart = Math.Max(boundaryStart.Bottom, boundaryEnd.Bottom);
                                    vertices.Add(new Point(xStart, yStart));
                                    vertices.Add(new Point(boundaryEnd.Right, yStart));
                                } break;
                        }
                    }
                }

                else if (dirEnd == Direction.Bottom)
                {
                    // Target enters from below. If the end box lies wholly above the start box,
                    // one horizontal run at its bottom edge leads over to xEnd; if its bottom is
                    // at or below the start box's bottom, one vertical drop on the exit line is
                    // enough.
                    if (boundaryEnd.Bottom <= boundaryStart.Top)
                    {
                        // Startport ist an der Boxlinie oben.

                        yStart = boundaryEnd.Bottom;
                        vertices.Add(new Point(xStart, yStart));
                        vertices.Add(new Point(xEnd, yStart));
                    }

                    else if (boundaryEnd.Bottom >= boundaryStart.Bottom)
                    {
                        // Startport ist an der Boxlinie unten.

                        vertices.Add(new Point(xStart, boundaryEnd.Bottom));
                    }

                    else
                    {
                        // Vertikales Ende ist dazwischen.

                        double h1 = yStart - boundaryStart.Top;
                        // Otherwise the two sums choose between passing under the start box and
                        // climbing around the left of the end box over the top.
                        double h2 = boundaryStart.Bottom - yStart;
                        double h3 = boundaryEnd.Bottom - boundaryStart.Top;
                        double h4 = boundaryStart.Top - boundaryEnd.Bottom;

                        if (h1 + h3 > h2 + h4)
                        {
                            yStart = boundaryStart.Bottom;
                            vertices.Add(new Point(xStart, yStart));
                            vertices.Add(new Point(xEnd, yStart));
                        }
                        else
                        {
                            yStart = boundaryStart.Top;
                            vertices.Add(new Point(xStart, yStart));
                            vertices.Add(new Point(boundaryEnd.Left, yStart));
                            vertices.Add(new Point(boundaryEnd.Left, boundaryEnd.Bottom));
                            vertices.Add(new Point(xEnd, boundaryEnd.Bottom));
                        }
                    }
                }

                else if (dirEnd == Direction.Left)
                {
                    // When yEnd is outside the start box's vertical span, a single vertical run at
                    // the exit x reaches yEnd.
                    if (yEnd <= boundaryStart.Top || yEnd >= boundaryStart.Bottom)
                    {
                        // Endport ist nicht innerhalb des vertikalen Startbox-Bereichs.

                        vertices.Add(new Point(xStart, yEnd));
                    }

                    else
                    {
                        // Endport ist innerhalb des vertikalen Bereich der Startbox.

                        double h1 = yStart - boundaryStart.Top;
                        // When yEnd is inside that span, the route passes along the start box's
                        // top or bottom, whichever the comparison favours, before turning toward
                        // xEnd.
                        double h2 = boundaryStart.Bottom - yStart;
                        double h3 = yEnd - boundaryStart.Top;
                        double h4 = boundaryStart.Top - yEnd;

                        if (h1 + h3 > h2 + h4)
                        {
                            yStart = boundaryStart.Bottom;
                        }
                        else
                        {
                            yStart = boundaryStart.Top;
                        }

                        vertices.Add(new Point(xStart, yStart));
                        vertices.Add(new Point(xEnd, yStart));
                    }
                }

                else if (dirEnd == Direction.Top)
                {
                    // Target enters from above. An end box starting at or above the start box's
                    // top needs only a vertical run to its top; one starting below the start box
                    // needs a horizontal run along its top edge.
                    if (boundaryEnd.Top <= boundaryStart.Top)
                    {
                        vertices.Add(new Point(xStart, boundaryEnd.Top));
                    }

                    else if (boundaryEnd.Top >= boundaryStart.Bottom)
                    {
                        yStart = boundaryEnd.Top;
                        vertices.Add(new Point(xStart, yStart));
                        vertices.Add(new Point(xEnd, yStart));
                    }

                    else
                    {
                        // Partial vertical overlap: either go around the bottom of the start box
                        // and climb around the left of the end box, or go over the start box's top
                        // straight to xEnd.
                        double h1 = yStart - boundaryStart.Top;
                        double h2 = boundaryStart.Bottom - yStart;
                        double h3 = boundaryEnd.Top - boundaryStart.Top;
                        double h4 = boundaryStart.Bottom - boundaryEnd.Top;

                        if (h1 + h3 > h2 + h4)
                        {
                            yStart = boundaryStart.Bottom;
                            vertices.Add(new Point(xStart, yStart));
                            vertices.Add(new Point(boundaryEnd.Left, yStart));
                            vertices.Add(new Point(boundaryEnd.Left, boundaryEnd.Top));
                            vertices.Add(new Point(xEnd, boundaryEnd.Top));
                        }
                        else
                        {
                            yStart = boundaryStart.Top;
                            vertices.Add(new Point(xStart, yStart));
                            vertices.Add(new Point(xEnd, yStart));
                        }
                    }
                }

                else
                {
                    // Unspecified end direction: if the target is above or below the start box, a
                    // vertical run to its y is enough. Otherwise the route leaves over the top or
                    // bottom and, when the end box rises above the start box, passes the end box's
                    // left side.
                    if (pEnd.Y <= boundaryStart.Top || pEnd.Y >= boundaryStart.Bottom)
                    {
                        vertices.Add(new Point(xStart, yEnd));
                    }

                    else
                    {
                        double h1 = yStart - boundaryStart.Top;
                        double h2 = boundaryStart.Bottom - yStart;
                        double h3 = yEnd - boundaryStart.Top;
                        double h4 = boundaryStart.Bottom - yEnd;

                        if (h1 + h3 > h2 + h4)
                        {
                            yStart = boundaryStart.Top;
                            vertices.Add(new Point(xStart, yStart));

                            if (boundaryStart.Top <= boundaryEnd.Top)
                            {
                                vertices.Add(new Point(xEnd, yStart));
                            }
                            else
                            {
                                vertices.Add(new Point(boundaryEnd.Left, yStart));
                                vertices.Add(new Point(boundaryEnd.Left, yEnd));
                            }
                        }
                        else
                        {
                            yStart = boundaryStart.Bottom;
                            vertices.Add(new Point(xStart, yStart));

                            if (boundaryStart.Top <= boundaryEnd.Top)
                            {
                                vertices.Add(new Point(xEnd, yStart));
                            }
                            else
                            {
                                vertices.Add(new Point(boundaryEnd.Left, yStart));
                                vertices.Add(new Point(boundaryEnd.Left, yEnd));
                            }
                        }
                    }
                }
            }

            else if (dirStart == Direction.Top)
            {
                // Start port faces up. For an end port facing right, if the exit height is outside
                // the end box's span the route runs straight across to the box's right side;
                // otherwise it passes the box's left side and wraps over its top or bottom,
                // whichever the sums favour.
                if (dirEnd == Direction.Right)
                {
                    if (yStart >= boundaryEnd.Bottom || yStart <= boundaryEnd.Top)
                    {
                        vertices.Add(new Point(boundaryEnd.Right, yStart));
                    }
                    else
                    {
                        xStart = boundaryEnd.Left;
                        vertices.Add(new Point(xStart, yStart));
                        if (yStart - boundaryEnd.Top + (yEnd - boundaryEnd.Top) > boundaryEnd.Bottom - yStart + (boundaryEnd.Bottom - yEnd))
                        {
                            yStart = boundaryEnd.Bottom;
                            vertices.Add(new Point(xStart, yStart));
                            vertices.Add(new Point(boundaryEnd.Right, yStart));
                        }
                        else
                        {
                            yStart = boundaryEnd.Top;
                            vertices.Add(new Point(xStart, yStart));
                            vertices.Add(new Point(boundaryEnd.Right, yStart));
                        }
                    }
                }

                else if (dirEnd == Direction.Bottom)
                {
                    // End facing down: a target entry point above the exit means one horizontal
                    // run at exit height; a lower one goes around the left of the end box to its
                    // bottom. Equal heights add no corner here.
                    if (yStart > yEnd)
                    {
                        vertices.Add(new Point(xEnd, yStart));
                    }
                    else if (yStart < yEnd)
                    {
                        vertices.Add(new Point(boundaryEnd.Left, yStart));
                        vertices.Add(new Point(boundaryEnd.Left, boundaryEnd.Bottom));
                    }
                }

                else if (dirEnd == Direction.Left)
                {
                    // End facing left: drop or rise to yEnd at the exit x if the entry is not
                    // below the exit; otherwise run across to the end box's left edge first.
                    if (yStart >= yEnd)
                    {
                        vertices.Add(new Point(xStart, yEnd));
                    }
                    else
                    {
                        vertices.Add(new Point(boundaryEnd.Left, yStart));
                    }
                }

                else if (dirEnd == Direction.Top)
                {
                    // End facing up: a higher exit point only needs a vertical run to the box top
                    // at the exit x; a lower one runs across to xEnd at the exit height.
                    if (yStart > yEnd)
                    {
                        vertices.Add(new Point(xStart, boundaryEnd.Top));
                    }
                    else if (yStart < yEnd)
                    {
                        vertices.Add(new Point(xEnd, yStart));
                    }
                }

                else
                {
                    // Unspecified end: go straight up to the target height if the target is above
                    // the start box; otherwise go over the higher of the two box tops.
                    if (pEnd.Y <= boundaryStart.Top)
                    {
                        vertices.Add(new Point(xStart, yEnd));
                    }
                    else
                    {
                        yStart = Math.Min(boundaryStart.Top, boundaryEnd.Top);
                        vertices.Add(new Point(xStart, yStart));
                        vertices.Add(new Point(xEnd, yStart));
                    }
                }
            }

            else if (dirStart == Direction.Right || dirStart == Direction.Unspecified)
            {
                // Right-facing or unspecified start. With an end facing right, the route runs
                // straight across when the exit height misses the end box, otherwise it wraps
                // around the box's left side and over its top or bottom.
                if (dirEnd == Direction.Right)
                {
                    if (yStart >= boundaryEnd.Bottom || yStart <= boundaryEnd.Top)
                    {
                        vertices.Add(new Point(xEnd, yStart));
                    }
                    else
                    {
                        xStart = boundaryEnd.Left;
                        vertices.Add(new Point(xStart, yStart));
                        if (yStart - boundaryEnd.Top + (yEnd - boundaryEnd.Top) > boundaryEnd.Bottom - yStart + (boundaryEnd.Bottom - yEnd))
                        {
                            yStart = boundaryEnd.Bottom;
                            vertices.Add(new Point(xStart, yStart));
                            vertices.Add(new Point(boundaryEnd.Right, yStart));
                        }
                        else
                        {
                            yStart = boundaryEnd.Top;
                            vertices.Add(new Point(xStart, yStart));
                            vertices.Add(new Point(boundaryEnd.Right, yStart));
                        }
                    }
                }

                else if (dirEnd == Direction.Bottom)
                {
                    // End facing down: below the box bottom a horizontal run to xEnd suffices;
                    // otherwise the route first reaches the box's bottom height at the exit x.
                    if (yStart > boundaryEnd.Bottom)
                    {
                        vertices.Add(new Point(xEnd, yStart));
                    }
                    else
                    {
                        vertices.Add(new Point(xStart, boundaryEnd.Bottom));
                        xStart = boundaryEnd.Left;
                    }
                }

                else if (dirEnd == Direction.Top)
                {
                    // End facing up: an exit at or above the box top runs straight across to xEnd;
                    // otherwise the route climbs to the top edge and moves to the box's left
                    // corner.
                    if (yStart <= boundaryEnd.Top)
                    {
                        vertices.Add(new Point(xEnd, yStart));
                    }
                    else
                    {
                        vertices.Add(new Point(xStart, boundaryEnd.Top));
                        vertices.Add(new Point(boundaryEnd.Left, boundaryEnd.Top));
                    }
                }

                else if (dirEnd == Direction.Left)
                {
                    // End facing left: a single corner at the exit height is enough, and none when
                    // both heights already match.
                    if (yStart != yEnd)
                    {
                        vertices.Add(new Point(xEnd, yStart));
                    }
                }

                else
                {
                    // Unspecified end: a horizontal run if the exit height is outside the end
                    // box's span; otherwise the route stops at the box's left edge and turns to
                    // the target height.
                    if (boundaryEnd.Bottom <= yStart || boundaryEnd.Top >= yStart)
                    {
                        vertices.Add(new Point(xEnd, yStart));
                    }
                    else
                    {
                        xStart = boundaryEnd.Left;
                        vertices.Add(new Point(xStart, yStart));
                        vertices.Add(new Point(xStart, yEnd));
                    }
                }
            }

            else if (dirStart == Direction.Bottom)
            {
                // Bottom-facing start. Mirrors the top-facing cases: the same right-facing end
                // handling, and vertical runs down to or across from the exit point for the other
                // end directions.
                if (dirEnd == Direction.Right)
                {
                    if (yStart >= boundaryEnd.Bottom || yStart <= boundaryEnd.Top)
                    {
                        vertices.Add(new Point(boundaryEnd.Right, yStart));
                    }
                    else
                    {
                        xStart = boundaryEnd.Left;
                        vertices.Add(new Point(xStart, yStart));
                        if (yStart - boundaryEnd.Top + (yEnd - boundaryEnd.Top) > boundaryEnd.Bottom - yStart + (boundaryEnd.Bottom - yEnd))
                        {
                            yStart = boundaryEnd.Bottom;
                            vertices.Add(new Point(xStart, yStart));
                            vertices.Add(new Point(boundaryEnd.Right, yStart));
                        }
                        else
                        {
                            yStart = boundaryEnd.Top;
                            vertices.Add(new Point(xStart, yStart));
                            vertices.Add(new Point(boundaryEnd.Right, yStart));
                        }
                    }
                }

                else if (dirEnd == Direction.Bottom)
                {
                    if (yStart < yEnd)
                    {
                        vertices.Add(new Point(xStart, boundaryEnd.Bottom));
                    }
                    else if (yStart > yEnd)
                    {
                        vertices.Add(new Point(xEnd, yStart));
                    }
                }

                else if (dirEnd == Direction.Left)
                {
                    if (yStart <= yEnd)
                    {
                        vertices.Add(new Point(xStart, yEnd));
                    }
                    else
                    {
                        vertices.Add(new Point(boundaryEnd.Left, yStart));
                    }
                }

                else if (dirEnd == Direction.Top)
                {
                    if (yStart < yEnd)
                    {
                        vertices.Add(new Point(xEnd, yStart));
                    }
                    else if (yStart > yEnd)
                    {
                        vertices.Add(new Point(boundaryEnd.Left, yStart));
                        vertices.Add(new Point(boundaryEnd.Left, boundaryEnd.Top));
                    }
                }

                else
                {
                    // Unspecified end: straight down if the target is below the start box;
                    // otherwise under the lower of the two box bottoms.
                    if (pEnd.Y >= boundaryStart.Bottom)
                    {
                        vertices.Add(new Point(xStart, yEnd));
                    }
                    else
                    {
                        yStart = Math.Max(boundaryStart.Bottom, boundaryEnd.Bottom);
                        vertices.Add(new Point(xStart, yStart));
                        vertices.Add(new Point(xEnd, yStart));
                    }
                }
            }
            // The entry point is only added for a known end direction, then the real target point
            // if it differs from the entry point. Callers that also append the target get a
            // duplicate that StraightenPoints removes.
            if (dirEnd != Direction.Unspecified)
            {
                vertices.Add(new Point(xEnd, yEnd));
            }

            if (pEnd.X != xEnd || pEnd.Y != yEnd)
            {
                vertices.Add(pEnd);
            }

            return vertices;
        }

        /// <summary>
        /// Free routing: a straight polyline from the start port through the user vertices to the
        /// target port, without bounds checks or straightening. UserVertices must not be null here.
        /// </summary>
        public void ConstructConnectorFree()
        {
            PlotElement startElement = StartPort.ParentElement;
            PlotElement targetElement = TargetPort.ParentElement;

            double xStart = StartPort.Position.X;
            double yStart = StartPort.Position.Y;

            double xEnd = TargetPort.Position.X;
            double yEnd = TargetPort.Position.Y;

            PathVertices = new List<Point> { new Point(xStart, yStart) };

            for (int i = 0; i < UserVertices.Count; i++)
            {
                PathVertices.Add(UserVertices[i]);
            }
            PathVertices.Add(new Point(xEnd, yEnd));

            PathFigure figure = new PathFigure();
            int count = PathVertices.Count;
            figure.StartPoint = PathVertices[0];
            for (int i = 1; i < count; i++)
            {
                figure.Segments.Add(new LineSegment(PathVertices[i], true));
            }

            // Each inner point is one bend; a two-point path has none.
            if (count > 2)
            {
                DataPanel.Bends = count - 2;
            }
            else
            {
                DataPanel.Bends = 0;
            }

            AlignDataPanel(DataPanel, startElement, targetElement, figure);

            PathGeometry geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            // The same geometry object is shared by the visible path and the wide hit-test path,
            // so both always show the same route.
            ConnectorPath.Data = geometry;
            HitTestPath.Data = geometry;
        }

        public void ConstructConnector(bool updateAutoLength = true)
        {
            // During a bulk action only the first rebuild or restyle of this connector for the
            // current id runs; CurrentActionHandled shares its set with UpdatePathStyle.
            if (this.CurrentActionHandled()) return;

            if (RouteType == ConnectionRouteType.Free)
            {
                ConstructConnectorFree();
                // Free routes finish here: no straightening and no dependent-connection lines are
                // built for them.
                if (PlanManager.Instance.AutoPipeLength == true && updateAutoLength)
                    SetPathLength();
                return;
            }

            PlotElement startElement = StartPort.ParentElement;
            PlotElement targetElement = TargetPort.ParentElement;

            double xStart = StartPort.Position.X;
            double yStart = StartPort.Position.Y;

            double xEnd = TargetPort.Position.X;
            double yEnd = TargetPort.Position.Y;

            PathVertices = new List<Point>();

            PathVertices.Add(new Point(xStart, yStart));

            // Without user vertices the whole route comes from AddAutoSegments, using the element
            // bounds, port directions and each port's extra distance around its element.
            if (!UserVertices.Any())
            {
                var pStart = new Point(xStart, yStart);
                var pEnd = new Point(xEnd, yEnd);

                var boundaryStart = startElement.GetBoundsForConnectorDrawing();
                var boundaryEnd = targetElement.GetBoundsForConnectorDrawing();

                var dirStart = StartPort.Direction;
                var dirEnd = TargetPort.Direction;

                double addStartOffset = StartPort.AdditionalDistance;
                double addEndOffset = TargetPort.AdditionalDistance;

                PathVertices.AddRange(
                    AddAutoSegments(
                        pStart, pEnd,
                        boundaryStart, boundaryEnd,
                        dirStart, dirEnd,
                        addStartOffset, addEndOffset));
            }

            else
            {
                double newX = xStart;
                double newY = yStart;

                // With user vertices, only the stretch from the start port to the first vertex and
                // from the last vertex to the target port are auto-routed; the vertices in between
                // are joined directly.
                for (int i = 0; i < UserVertices.Count; i++)
                {
                    var left = UserVertices[i];
                    Direction dirLeft;
                    // For the first vertex, the direction from the second vertex toward it becomes
                    // the entry direction, so the auto-routed lead-in reaches the first vertex
                    // from the side opposite the second one; with a single vertex it stays
                    // unspecified.
                    if (i == 0 && i + 1 < UserVertices.Count)
                        dirLeft = GetDirection(UserVertices[i + 1], left);
                    else
                        dirLeft = Direction.Unspecified;
                    if (i == 0)
                    {
                        // The vertex is passed as a zero-size rectangle, so the offsets and side
                        // lookups inside AddAutoSegments collapse onto the vertex itself.
                        PathVertices.AddRange(AddAutoSegments(
                            new Point(newX, newY), left,
                            startElement.GetBoundsForConnectorDrawing(), new Rect(left, left),
                            Direction.Unspecified, dirLeft,
                            StartPort.AdditionalDistance, 0.0));
                    }
                    PathVertices.Add(new Point(left.X, left.Y));
                    newX = left.X;
                    newY = left.Y;
                }

                // The final stretch starts at the last vertex and leaves it in the dominant
                // direction toward the target, as computed by GetDirection.
                var posCenter = new Point(newX, newY);
                PathVertices.AddRange(AddAutoSegments(
                    posCenter, new Point(xEnd, yEnd),
                    new Rect(posCenter, posCenter), targetElement.GetBoundsForConnectorDrawing(),
                    GetDirection(posCenter, new Point(xEnd, yEnd)),
                    TargetPort.Direction,
                    0.0, TargetPort.AdditionalDistance));
            }
            // The target point is appended even when AddAutoSegments already ended on it;
            // StraightenPoints removes such repeats.
            PathVertices.Add(new Point(xEnd, yEnd));

            // Removes repeated and collinear middle points after rounding, so Bends counts only
            // real corners.
            PlotConnector.StraightenPoints(PathVertices);

            PathFigure figure = new PathFigure();
            int count = PathVertices.Count;
            // A figure needs at least two points to have segments; with fewer, the figure stays
            // empty and Bends keeps its previous value.
            if(count >= 2) {
                figure.StartPoint = PathVertices[0];
                for (int i = 1; i < count; i++)
                {
                    figure.Segments.Add(new LineSegment(PathVertices[i], true));
                }

                if (count > 2)
                {
                    DataPanel.Bends = count - 2;
                }
                else
                {
                    DataPanel.Bends = 0;
                }
            }

            AlignDataPanel(DataPanel, startElement, targetElement, figure);

            PathGeometry geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            ConnectorPath.Data = geometry;
            HitTestPath.Data = geometry;

            // Each dependent connection is drawn as a copy of this route offset by eight units
            // beside it, all collected in one geometry on DependentsPaths.
            if (DependantConnections.Any())
            {
                var depGeometry = new PathGeometry();
                DependentsPaths.Data = depGeometry;
                foreach (var dp in DependantConnections)
                {
                    // The dependent pipe always takes over this connector's length.
                    dp.Item3.Length = Length;

                    var vertices = figure.Segments.OfType<LineSegment>().Select(line => line.Point).ToList();
                    vertices.Insert(0, figure.StartPoint);

                    var p1 = dp.Item1;
                    var p2 = dp.Item2;
                    // Dependent lines are built from the tuple's first port, so the vertex list is
                    // reversed when that port is the target port.
                    if (dp.Item1 != StartPort)
                    {
                        vertices.Reverse();
                    }

                    double segmentLength = 8.00;

                    Direction dir = p1.Direction;
                    // A port without a direction takes it from the dominant axis of the first
                    // segment, for example (0,0) to (40,-5) gives Right.
                    if (dir == Direction.Unspecified && vertices.Count > 1)
                    {
                        var d = vertices[1] - vertices[0];
                        if (Math.Abs(d.X) > Math.Abs(d.Y))
                            dir = d.X < 0 ? Direction.Left : Direction.Right;
                        else
                            dir = d.Y < 0 ? Direction.Top : Direction.Bottom;
                    }

                    // based on the dir, add the first point beside the start port
                    Point firstPoint;
                    // The first offset point sits eight units to one side of the port: above for
                    // Left, below for Right, left for Bottom, right for Top or anything else.
                    switch (dir)
                    {
                        case Direction.Left:
                            firstPoint = new Point(p1.Position.X, p1.Position.Y - segmentLength);
                            break;
                        case Direction.Right:
                            firstPoint = new Point(p1.Position.X, p1.Position.Y + segmentLength);
                            break;
                        case Direction.Bottom:
                            firstPoint = new Point(p1.Position.X - segmentLength, p1.Position.Y);
                            break;
                        case Direction.Top:
                        default:
                            firstPoint = new Point(p1.Position.X + segmentLength, p1.Position.Y);
                            break;
                    }

                    Point first = firstPoint;
                    Point newend = firstPoint;
                    var pvertices = new List<Point>();

                    // offset all the other points

                    for (int i = 1; i < vertices.Count - 1; i++)
                    {
                        var lastPoint = vertices[i];
                        var nextPoint = vertices[i + 1];
                        var v1 = lastPoint - newend;
                        var v2 = nextPoint - lastPoint;
                        var xv = 0.5 * (v1 + v2);

                        if (xv.X < 0 && xv.Y < 0)
                        {
                            newend = new Point(lastPoint.X + segmentLength, lastPoint.Y - segmentLength);
                        }
                        else if (xv.X > 0 && xv.Y < 0)
                        {
                            newend = new Point(lastPoint.X + segmentLength, lastPoint.Y + segmentLength);
                        }
                        else if (xv.X > 0 && xv.Y > 0)
                        {
                            newend = new Point(lastPoint.X - segmentLength, lastPoint.Y + segmentLength);
                        }
                        else if (xv.X < 0 && xv.Y > 0)
                        {
                            newend = new Point(lastPoint.X - segmentLength, lastPoint.Y - segmentLength);
                        }
                        pvertices.Add(newend);
                    }

                    // last point, add another segment.
                    if (dp.Item4)
                    {
                        var p = p2.ParentElement;
                        var bnds = p.GetBoundsForConnectorDrawing();
                        bnds.Inflate(2, 2);
                        Point pStart;
                        if (Math.Abs(p.RotationAngle - 90) < 1.0)
                            pStart = new Point(bnds.Left - 5, bnds.Top + 0.5 * bnds.Height);
                        else if (Math.Abs(p.RotationAngle - 180) < 1.0)
                            pStart = new Point((bnds.Left) + 0.5 * bnds.Width, bnds.Top - 5);
                        else if (Math.Abs(p.RotationAngle - 270) < 1.0)
                            pStart = new Point((bnds.Right) + 5, bnds.Top + 0.5 * bnds.Height);
                        else
                            pStart = new Point((bnds.Left) + 0.5 * bnds.Width, bnds.Bottom + 5);

                        Point firstEnd = newend;
                        Point intersection;

                        // Depending on the target port's direction, the tail is cut against the
                        // matching side of the inflated bounds. When the first intersection is not
                        // a finite point, the other edge is tried before moving along the box.
                        switch (p2.Direction)
                        {
                            case Direction.Left:
                                newend.X = pStart.X;
                                intersection = GeometryHelper.GetLineIntersection(firstEnd.X, firstEnd.Y, newend.X, newend.Y, bnds.Left, bnds.Top, bnds.Left, bnds.Bottom);

                                pvertices.Add(intersection);

                                newend.X = intersection.X;
                                newend.Y = bnds.Bottom;
                                break;
                            case Direction.Right:
                                newend.X = pStart.X;
                                intersection = GeometryHelper.GetLineIntersection(firstEnd.X, firstEnd.Y, newend.X, newend.Y, bnds.Right, bnds.Top, bnds.Right, bnds.Bottom);

                                pvertices.Add(intersection);

                                newend.X = intersection.X;
                                newend.Y = bnds.Bottom;
                                break;
                            case Direction.Bottom:
                                newend.Y = pStart.Y + segmentLength;
                                if (Math.Abs(p.RotationAngle - 90) < 1.0)
                                {
                                    intersection = GeometryHelper.GetLineIntersection(firstEnd.X, firstEnd.Y, newend.X, newend.Y, bnds.Right, bnds.Top, bnds.Right, bnds.Bottom);

                                    if (!IsValidPoint(intersection))
                                    {
                                        intersection = GeometryHelper.GetLineIntersection(firstEnd.X, firstEnd.Y, newend.X, newend.Y, bnds.Left, bnds.Bottom, bnds.Right, bnds.Bottom);
                                    }

                                    pvertices.Add(intersection);

                                    newend.X = bnds.Left;
                                    newend.Y = intersection.Y;
                                }
                                else if (Math.Abs(p.RotationAngle - 270) < 1.0)
                                {
                                    intersection = GeometryHelper.GetLineIntersection(firstEnd.X, firstEnd.Y, newend.X, newend.Y, bnds.Left, bnds.Bottom, bnds.Right, bnds.Bottom);

                                    pvertices.Add(intersection);

                                    newend.X = bnds.Right;
                                    newend.Y = intersection.Y;
                                }
                                else
                                {
                                    intersection = GeometryHelper.GetLineIntersection(firstEnd.X, firstEnd.Y, newend.X, newend.Y, bnds.Right, bnds.Top, bnds.Right, bnds.Bottom);

                                    newend.X = intersection.X;
                                    newend.Y = bnds.Bottom;
                                }
                                break;
                            case Direction.Top:
                            default:
                                // If the last offset segment enters the box across its left or
                                // right edge, the last offset point is pulled onto that edge so
                                // the tail does not run inside the element.
                                if (pvertices.Count > 1)
                                {
                                    var left = GetFirstIntersectionWithBox(pvertices[pvertices.Count - 2], pvertices[pvertices.Count - 1], bnds);
                                    if (left != null)
                                    {
                                        if (Math.Abs(left.Value.X - bnds.Left) < 0.5)
                                            newend = new Point(bnds.Left, pvertices[pvertices.Count - 1].Y);
                                        else if (Math.Abs(left.Value.X - bnds.Right) < 0.5)
                                            newend = new Point(bnds.Right, pvertices[pvertices.Count - 1].Y);

                                        pvertices[pvertices.Count - 1] = newend;
                                    }
                                }

                                newend.X = pStart.X - segmentLength;
                                if (Math.Abs(p.RotationAngle - 270) < 1.0)
                                {
                                    intersection = GeometryHelper.GetLineIntersection(firstEnd.X, firstEnd.Y, newend.X, newend.Y, bnds.Right, bnds.Top, bnds.Right, bnds.Bottom);

                                    if (!IsValidPoint(intersection))
                                    {
                                        intersection = GeometryHelper.GetLineIntersection(firstEnd.X, firstEnd.Y, newend.X, newend.Y, bnds.Left, bnds.Top, bnds.Right, bnds.Top);
                                    }

                                    pvertices.Add(intersection);

                                    newend.X = bnds.Right;
                                    newend.Y = intersection.Y;
                                }
                                else if (Math.Abs(p.RotationAngle - 90) < 1.0)
                                {
                                    intersection = GeometryHelper.GetLineIntersection(firstEnd.X, firstEnd.Y, newend.X, newend.Y, bnds.Left, bnds.Bottom, bnds.Right, bnds.Bottom);

                                    if (!IsValidPoint(intersection))
                                    {
                                        intersection = GeometryHelper.GetLineIntersection(firstEnd.X, firstEnd.Y, newend.X, newend.Y, bnds.Left, bnds.Top, bnds.Left, bnds.Bottom);
                                    }

                                    pvertices.Add(intersection);

                                    newend.X = bnds.Left;
                                    newend.Y = intersection.Y;
                                }
                                else
                                {
                                    intersection = GeometryHelper.GetLineIntersection(firstEnd.X, firstEnd.Y, newend.X, newend.Y, bnds.Right, bnds.Top, bnds.Right, bnds.Bottom);

                                    newend.X = intersection.X;
                                    newend.Y = bnds.Bottom;
                                }
                                break;
                        }

                        pvertices.Add(newend);

                        // When the last point and the tail point differ by more than one unit on
                        // both axes, an extra corner at the tail height keeps the final run
                        // orthogonal.
                        if (Math.Abs(pStart.X - newend.X) > 1 && Math.Abs(pStart.Y - newend.Y) > 1)
                        {
                            newend.Y = pStart.Y;
                            pvertices.Add(newend);
                        }

                        pvertices.Add(pStart);

                        // The dependent's data panel is placed against the tail point on the side
                        // given by the rotation, scaled by the panel's ScaleTo and overlapping the
                        // point by five scaled units.
                        var dataPanel = dp.Item5;
                        if (dataPanel != null)
                        {
                            var scaleTo = dataPanel.ScaleTo;
                            var w = dataPanel.ActualWidth * scaleTo;
                            var h = dataPanel.ActualHeight * scaleTo;
                            var o = 5 * scaleTo;
                            if (Math.Abs(p.RotationAngle - 90) < 1.0)
                            {
                                Canvas.SetLeft(dataPanel, pStart.X - w + o);
                                Canvas.SetTop(dataPanel, pStart.Y - 0.5 * h);
                            }
                            else if (Math.Abs(p.RotationAngle - 180) < 1.0)
                            {
                                Canvas.SetLeft(dataPanel, pStart.X - 0.5 * w);
                                Canvas.SetTop(dataPanel, pStart.Y - h + o);
                            }
                            else if (Math.Abs(p.RotationAngle - 270) < 1.0)
                            {
                                Canvas.SetLeft(dataPanel, pStart.X - o);
                                Canvas.SetTop(dataPanel, pStart.Y - 0.5 * h);
                            }
                            else
                            {
                                Canvas.SetLeft(dataPanel, pStart.X - 0.5 * w);
                                Canvas.SetTop(dataPanel, pStart.Y - o);
                            }
                        }
                    }

                    else
                    {
                        switch (p2.Direction)
                        {
                            case Direction.Left:
                                newend.X = p2.Position.X - segmentLength;
                                break;
                            case Direction.Right:
                                newend.X = p2.Position.X + segmentLength;
                                break;
                            case Direction.Bottom:
                                newend.Y = p2.Position.Y + segmentLength;
                                break;
                            case Direction.Top:
                            default:
                                newend.Y = p2.Position.Y - segmentLength;
                                break;
                        }
                        pvertices.Add(newend);

                        switch (p2.Direction)
                        {
                            case Direction.Left:
                            case Direction.Right:
                                newend = new Point(newend.X, p2.Position.Y);
                                break;
                            case Direction.Top:
                            case Direction.Bottom:
                            default:
                                newend = new Point(p2.Position.X, newend.Y);
                                break;
                        }
                        pvertices.Add(newend);
                    }

                    var dependentPart = new PathFigure() { StartPoint = first };
                    foreach (var vertex in pvertices)
                    {
                        dependentPart.Segments.Add(new LineSegment(vertex, true));
                    }

                    // Only these entries use the longest-segment placement; flagged entries were
                    // already placed next to their tail point.
                    if (!dp.Item4)
                    {
                        AlignDataPanel(dp.Item5, p1.ParentElement, p2.ParentElement, dependentPart, false);
                    }

                    depGeometry.Figures.Add(dependentPart);
                }
            }

            // Automatic lengths are refreshed only when the plan enables them and the caller did
            // not opt out through updateAutoLength.
            if (PlanManager.Instance.AutoPipeLength == true && updateAutoLength)
                SetPathLength();
        }

        /// <summary>
        /// Converts the routed pixel length to metres via the plan manager and adds the height
        /// difference between both elements when both heights are known. For example, 4.0 m of
        /// route between heights 0.5 and 2.0 gives 5.5 m.
        /// </summary>
        private void SetPathLength()
        {
            PlotElement startElement = StartPort.ParentElement;
            PlotElement targetElement = TargetPort.ParentElement;
            double newLengthMeter = PlanManager.Instance.GetMeterFromPixels(GeometryHelper.GetPathLength(PathVertices));

            double startHeight = startElement.InstallationHeightFromStreetLevel;
            double targetHeight = targetElement.InstallationHeightFromStreetLevel;

            if (!double.IsNaN(startHeight) && !double.IsNaN(targetHeight))
            {
                // Add height difference if not connected on the same height
                newLengthMeter += Math.Abs(targetHeight - startHeight);
            }

            DataPanel.Length = newLengthMeter;

            WindowMain.Instance.UpdateValidationIcon(true);
        }

        private void AlignDataPanel(PlotConnectorDataPanel dataPanel, PlotElement startElement, PlotElement targetElement, PathFigure figure, bool tryAvoidOverlapping = true)
        {
            // Either element missing leaves the panel where it is.
            if (startElement == null || targetElement == null) return;
            AlignDataPanel(
                dataPanel,
                startElement.ParentFloor, startElement.GetBoundsForConnectorDrawing(), targetElement.GetBoundsForConnectorDrawing(),
                figure, tryAvoidOverlapping);
        }

        /// <summary>
        /// Places the panel centred on the longest segment of the figure. Before measuring, an
        /// orthogonal route's first and last points are moved from inside the element boxes out to
        /// the box edge, so segments hidden under an element do not count.
        /// </summary>
        private void AlignDataPanel(PlotConnectorDataPanel dataPanel, Floor parentFloor, Rect boundaryStart, Rect boundaryEnd, PathFigure figure, bool tryAvoidOverlapping = true)
        {
            if (dataPanel == null || figure == null)
                return;

            // Overlap avoidance is switched off here whatever the caller passes, so the quarter
            // and three-quarter positions below are not reached.
            tryAvoidOverlapping = false;

            if (figure.Segments.Count >= 1)
            {
                var pStart = figure.StartPoint;
                if (RouteType == ConnectionRouteType.Orthogonal &&
                    boundaryStart.Contains(figure.StartPoint))
                {
                    var p1 = figure.StartPoint;
                    var v = ((LineSegment)figure.Segments[0]).Point - p1;
                    if (Math.Abs(v.X) >= Math.Abs(v.Y))
                        pStart.X = v.X > 0 ? boundaryStart.Right : boundaryStart.Left;
                    else
                        pStart.Y = v.Y > 0 ? boundaryStart.Bottom : boundaryStart.Top;
                }

                Point lastPoint = pStart;
                Vector maxDiff = new Vector();
                for (int i = 0; i < figure.Segments.Count; i++)
                {
                    var lineSegment = (LineSegment)figure.Segments[i];
                    var segmentPoint = lineSegment.Point;

                    if (RouteType == ConnectionRouteType.Orthogonal &&
                        i == figure.Segments.Count - 1 &&
                        boundaryEnd.Contains(lineSegment.Point))
                    {
                        var v = lineSegment.Point - lastPoint;
                        if (Math.Abs(v.X) >= Math.Abs(v.Y))
                            segmentPoint.X = v.X < 0 ? boundaryEnd.Right : boundaryEnd.Left;
                        else
                            segmentPoint.Y = v.Y < 0 ? boundaryEnd.Bottom : boundaryEnd.Top;
                    }

                    // Calculate diff.

                    var diff = segmentPoint - lastPoint;
                    // Strict comparison keeps the earliest of equally long segments, and pStart
                    // becomes that segment's start point.
                    if (diff.Length > maxDiff.Length)
                    {
                        maxDiff = diff;
                        pStart = lastPoint;
                    }

                    lastPoint = segmentPoint;
                }

                // The panel's rendered width and height after applying its ScaleTo factor.
                double scaleTo = dataPanel.ActualWidth * dataPanel.ScaleTo;

                double scaleToH = dataPanel.ActualHeight * dataPanel.ScaleTo;

                if (RouteType == ConnectionRouteType.Free)
                {
                    // Free routes centre the panel on the segment midpoint in both axes.
                    var box = new Rect(pStart.X + 0.5 * (maxDiff.X - scaleTo), pStart.Y + 0.5 * (maxDiff.Y - scaleToH), scaleTo, scaleToH);
                    if (tryAvoidOverlapping)
                        IntersectsWithPloteElement(box, dataPanel, parentFloor);
                    Canvas.SetLeft(dataPanel, box.X);
                    Canvas.SetTop(dataPanel, box.Y);
                    return;
                }

                if (Math.Abs(maxDiff.X) >= Math.Abs(maxDiff.Y))
                {
                    // Horizontal longest segment: centred along it and vertically on the line. For
                    // example, a segment from (100,50) to (300,50) with a 60 by 20 panel gives a
                    // box at (170,40).
                    var box = new Rect(pStart.X + 0.5 * (maxDiff.X - scaleTo), pStart.Y - 0.5 * scaleToH, scaleTo, scaleToH);
                    if (tryAvoidOverlapping &&
                        IntersectsWithPloteElement(box, dataPanel, parentFloor))
                    {
                        box.X = pStart.X + 0.25 * (maxDiff.X - scaleTo);
                        if (IntersectsWithPloteElement(box, dataPanel, parentFloor))
                        {
                            box.X = pStart.X + 0.75 * (maxDiff.X - scaleTo);
                        }
                    }

                    Canvas.SetLeft(dataPanel, box.X);
                    Canvas.SetTop(dataPanel, box.Y);
                }
                else
                {
                    // Vertical longest segment: centred horizontally on the line and vertically
                    // along the segment.
                    var box = new Rect(pStart.X - 0.5 * scaleTo, pStart.Y + 0.5 * (maxDiff.Y - scaleToH), scaleTo, scaleToH);
                    if (tryAvoidOverlapping && IntersectsWithPloteElement(box, dataPanel, parentFloor))
                    {
                        box.Y = pStart.Y + 0.25 * (maxDiff.Y - scaleToH);
                        if (IntersectsWithPloteElement(box, dataPanel, parentFloor))
                        {
                            box.Y = pStart.Y + 0.75 * (maxDiff.Y - scaleToH);
                        }
                    }

                    Canvas.SetLeft(dataPanel, box.X);
                    Canvas.SetTop(dataPanel, box.Y);
                }
            }
        }

        /// <summary>
        /// Hit-tests the parent visual with the given rectangle and reports a hit on any plot
        /// element or on an element whose data context is a different connector data panel; the
        /// first hit stops the search.
        /// </summary>
        private bool IntersectsWithPloteElement(Rect bounds, Visual self, Visual parent)
        {
            RectangleGeometry geometry = new RectangleGeometry(bounds);
            bool hasHit = false;
            VisualTreeHelper.HitTest(
                parent,
                null,
                res =>
                {
                    if (res.VisualHit is FrameworkElement f)
                    {
                        if (f is PlotElement || (f.DataContext is PlotConnectorDataPanel dataPanel && dataPanel != self)) // Ignore own.
                        {
                            hasHit = true;
                            return HitTestResultBehavior.Stop;
                        }
                    }

                    return HitTestResultBehavior.Continue;
                },
                new GeometryHitTestParameters(geometry));
            return hasHit;
        }

        /// <summary>
        /// Checks the segment against the left, top, right and bottom edge in that order, only for
        /// crossings into the box, and returns the crossing point keeping p1's other coordinate,
        /// which fits axis-parallel segments. Returns null when no edge is crossed.
        /// </summary>
        private Point? GetFirstIntersectionWithBox(Point p1, Point p2, Rect bounds)
        {
            if (p1.X < bounds.Left && p2.X > bounds.Left)
            {
                return new Point(bounds.Left, p1.Y);
            }
            if (p1.Y < bounds.Top && p2.Y > bounds.Top)
            {
                return new Point(p1.X, bounds.Top);
            }
            if (p1.X > bounds.Right && p2.X < bounds.Right)
            {
                return new Point(bounds.Right, p1.Y);
            }
            if (p1.Y > bounds.Bottom && p2.Y < bounds.Bottom)
            {
                return new Point(p1.X, bounds.Bottom);
            }

            return null;
        }

        /// <summary>
        /// Used to reject NaN or infinite intersection results before they become path points.
        /// </summary>
        private bool IsValidPoint(Point p)
        {
            return !(double.IsNaN(p.X) ||
                     double.IsNaN(p.Y) ||
                     double.IsInfinity(p.X) ||
                     double.IsInfinity(p.Y));
        }

        /// <summary>
        /// Returns the dominant axis direction of the vector from one point to the other; ties
        /// between the axes go to the vertical test, and a zero vector yields Unspecified. For
        /// example, (0,0) to (10,-3) gives Right.
        /// </summary>
        private Direction GetDirection(Point from, Point to)
        {
            Vector v = to - from;
            if (Math.Abs(v.X) > Math.Abs(v.Y)) // horizontal
            {
                if (v.X > 0)
                    return Direction.Right;
                else if (v.X < 0)
                    return Direction.Left;
                return Direction.Unspecified;
            }
            else
            {
                if (v.Y > 0)
                    return Direction.Bottom;
                else if (v.Y < 0)
                    return Direction.Top;
                return Direction.Unspecified;
            }
        }

        /// <summary>
        /// Works on rounded coordinates, so points within half a unit count as equal. Each pass
        /// removes the first repeated point or the middle of the first collinear triple and
        /// restarts from the beginning. For example, (0,0), (50,0), (100,0), (100,40) loses (50,0).
        /// Lists with fewer than three points are left unchanged.
        /// </summary>
        public static void StraightenPoints(List<Point> points)
        {
            // Falls ein Punkt entfernt wurde, rekursiv aufrufen, da sich die Indices geändert haben.

            if (points.Count >= 3)
            {
                for (int i = 0; i < points.Count - 2; i++)
                {
                    double p1x = Math.Round(points[i].X);
                    double p2x = Math.Round(points[i + 1].X);
                    double p3x = Math.Round(points[i + 2].X);
                    double p1y = Math.Round(points[i].Y);
                    double p2y = Math.Round(points[i + 1].Y);
                    double p3y = Math.Round(points[i + 2].Y);
                    if (p1x == p2x && p1y == p2y)
                    {
                        points.RemoveAt(i);
                        PlotConnector.StraightenPoints(points);
                        return;
                    }
                    else if (p2x == p3x && p2y == p3y)
                    {
                        points.RemoveAt(i + 1);
                        PlotConnector.StraightenPoints(points);
                        return;
                    }
                    else if ((p1x == p2x && p1x == p3x) || (p1y == p2y && p1y == p3y))
                    {
                        points.RemoveAt(i + 1);
                        PlotConnector.StraightenPoints(points);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the same checks in the same order as StraightenPoints without changing the list and
        /// returns the index that would be removed first, or -1 when nothing would change.
        /// </summary>
        public static int PreviewStraightenPoints(List<Point> points)
        {
            if (points.Count >= 3)
            {
                for (int i = 0; i < points.Count - 2; i++)
                {
                    double p1x = Math.Round(points[i].X);
                    double p2x = Math.Round(points[i + 1].X);
                    double p3x = Math.Round(points[i + 2].X);
                    double p1y = Math.Round(points[i].Y);
                    double p2y = Math.Round(points[i + 1].Y);
                    double p3y = Math.Round(points[i + 2].Y);

                    if (p1x == p2x && p1y == p2y)
                    {
                        return i;
                    }
                    if (p2x == p3x && p2y == p3y)
                    {
                        return i + 1;
                    }
                    if ((p1x == p2x && p1x == p3x) || (p1y == p2y && p1y == p3y))
                    {
                        return i + 1;
                    }
                }
            }

            return -1;
        }

        public string VerticesToString()
        {
            // Uses ';' between points and ',' inside a point, the same separators ParseVertices
            // expects.
            return SxConverter.PointsToString(UserVertices, ";", ",");
        }

        public static List<Point> ParseVertices(string sVertices)
        {
            return SxConverter.StringToPoints(sVertices, ';', ',');
        }

        /// <summary>
        /// Writes "startElement,startPort;targetElement,targetPort" with invariant number
        /// formatting, the format TryConnect reads back.
        /// </summary>
        public string ConnectingDataToString()
        {
            return string.Format("{0},{1};{2},{3}",
                SxNumber.ToInvariantString(StartPort.ParentElement.ElementUid),
                SxNumber.ToInvariantString(StartPort.PortId),
                SxNumber.ToInvariantString(TargetPort.ParentElement.ElementUid),
                SxNumber.ToInvariantString(TargetPort.PortId)
            );
        }

        public static PlotConnector TryConnect(List<PlotElement> elementsToSearchIn, string connectionData, List<Point> vertices)
        {
            // Both separators are split alike, so exactly four numeric tokens are needed;
            // Convert.ToUInt32 throws on tokens that are not unsigned integers.
            var sTokens = connectionData.Split(new char[] { ',', ';' });
            if (sTokens.Length == 4)
            {
                var sFromElementId = Convert.ToUInt32(sTokens[0]);
                var sFromPortId = Convert.ToUInt32(sTokens[1]);
                var sToElementId = Convert.ToUInt32(sTokens[2]);
                var sToPortId = Convert.ToUInt32(sTokens[3]);

                ConnectionPort fromPort = null;
                ConnectionPort toPort = null;

                // An element matching the start id is skipped for the target check by the
                // continue, so both ids are looked up on different elements. If several ports
                // share an id, the last one wins.
                foreach (var element in elementsToSearchIn)
                {
                    if (element.ElementUid == sFromElementId)
                    {
                        foreach (var port in element.Ports.Where(p => p.PortId == sFromPortId))
                        {
                            fromPort = port;
                        }
                        continue;
                    }

                    if (element.ElementUid == sToElementId)
                    {
                        foreach (var port in element.Ports.Where(p => p.PortId == sToPortId))
                        {
                            toPort = port;
                        }
                    }
                }

                // Nothing is connected unless both ports were found; empty or missing vertices use
                // the plain ConnectTo overload.
                if (fromPort != null && toPort != null)
                {
                    if (vertices == null || !vertices.Any())
                    {
                        return fromPort.ConnectTo(toPort);
                    }
                    return fromPort.ConnectTo(toPort, vertices);
                }
            }

            return null;
        }

        public static PlotConnector TryConnect(List<PlotElement> elementsToSearchIn, string connectionData, string verticesData)
        {
            // An empty vertex string is treated as no vertices.
            return TryConnect(elementsToSearchIn, connectionData, verticesData != "" ? ParseVertices(verticesData) : null);
        }

        /// <summary>
        /// Shares the bulk-action guard with ConstructConnector and does nothing while print style
        /// is on, leaving the print colours alone.
        /// </summary>
        public void UpdatePathStyle()
        {
            if (this.CurrentActionHandled() || _isPrintEnabled)
                return;

            var brush = PATH_STROKE_DISABLED;
            var otherBrush = PATH_STROKE_DISABLED;

            // Enabled pipes use red when invalid, the water colour for water systems and steel
            // blue otherwise; dependent lines turn red if any dependent pipe is invalid and are
            // drawn at half opacity. Disabled pipes keep their thickness and turn light grey at
            // 0.4 opacity.
            if (_isPlotEnabled)
            {
                brush = this.IsInvalid ? Brushes.Red :
                    (this.PipeSystemType == PipeSystemType.Water ? WATER_PATH_STROKE : PATH_STROKE);

                ConnectorPath.Opacity = 1.0;
                DependentsPaths.Opacity = 0.5;

                var t = this.GetPipeThickness();
                ConnectorPath.StrokeThickness = t;
                DependentsPaths.StrokeThickness = t;

                otherBrush = DependantConnections.Any(d => d.Item3.IsInvalid)
                    ? Brushes.Red
                    : brush;
            }
            else
            {
                ConnectorPath.Opacity = 0.4;
                DependentsPaths.Opacity = 0.4;
            }

            ConnectorPath.Stroke = brush;
            DependentsPaths.Stroke = otherBrush;
        }

        private void UpdatePrintStyle()
        {
            // Print mode draws the pipe in black at full opacity and returns before
            // UpdatePathStyle can override it.
            if (_isPrintEnabled)
            {
                ConnectorPath.Stroke = PATH_STROKE_PRINT;
                ConnectorPath.Opacity = 1.0;
                return;
            }

            this.UpdatePathStyle();
        }

        public void SetPipeValuesUnknown()
        {
            DataPanel.DisplayDiametersUnknown();
        }

        public DiameterSet GetPipeValues()
        {
            // Bundles the current diameters with the system type into a new set.
            return new DiameterSet(DiameterLiquid, this.DiameterGas, this.DiameterGasHigh, this.PipeSystemType);
        }

        /// <summary>
        /// Replaces the whole diameter set and shows the gas low, gas high and liquid values in the
        /// panel.
        /// </summary>
        public void SetPipeValues(DiameterSet diameters)
        {
            _diameters = diameters;

            DataPanel.DisplayDiameters(
                _diameters.DiameterGasLow,
                _diameters.DiameterGasHigh,
                _diameters.DiameterLiquid);
        }

        /// <summary>
        /// At plot scales above 1 edges are anti-aliased; at 1 or below they are aliased. Bevel
        /// joins are used on both paths.
        /// </summary>
        private void SetAliasedMode()
        {
            RenderOptions.SetEdgeMode(ConnectorPath, PlanManager.Instance.PlotScale > 1.0 ? EdgeMode.Unspecified : EdgeMode.Aliased);
            ConnectorPath.StrokeLineJoin = PenLineJoin.Bevel;

            RenderOptions.SetEdgeMode(DependentsPaths, PlanManager.Instance.PlotScale > 1.0 ? EdgeMode.Unspecified : EdgeMode.Aliased);
            DependentsPaths.StrokeLineJoin = PenLineJoin.Bevel;
        }

        public Path ConnectorPath
        {
            get
            {
                // Lazy creation also applies edge mode and style and sets the data context to this
                // connector, so code that finds the Path can reach its connector.
                if (_connectorPath == null)
                {
                    _connectorPath = new Path() { UseLayoutRounding = true, StrokeThickness = GetPipeThickness() };
                    SetAliasedMode();

                    UpdatePathStyle();
                    _connectorPath.DataContext = this;

                    _connectorPath.Loaded += this.OnLoaded;
                }
                return _connectorPath;
            }
        }

        public bool IsLoaded { get; private set; }

        public Path HitTestPath
        {
            get
            {
                // A transparent 15-unit stroke over the same geometry gives a much wider clickable
                // area than the thin visible pipe.
                return _hitTestPath ?? (_hitTestPath = new Path()
                    {
                        Stroke = Brushes.Transparent,
                        StrokeThickness = 15,
                        Opacity = 0.1,
                        DataContext = this
                    });
            }
        }

        public Path DependentsPaths
        {
            get
            {
                if (_dependentsPath == null)
                {
                    _dependentsPath = new Path()
                    {
                        UseLayoutRounding = true,
                        StrokeThickness = GetPipeThickness()
                    };

                    // Starts aliased; SetAliasedMode switches it with the plot scale on later
                    // scale changes.
                    RenderOptions.SetEdgeMode(_dependentsPath, EdgeMode.Aliased);
                }
                return _dependentsPath;
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Selection thins the stroke through UpdatePathStyle and hides the data panel
                // while selected.
                _isSelected = value;
                this.UpdatePathStyle();
                DataPanel.Visibility = value ? Visibility.Hidden : Visibility.Visible;
            }
        }

        public PlotConnectorDataPanel DataPanel
        {
            // Created on first use; after Cleanup sets the field to null, the next access creates
            // a fresh panel.
            get { return _dataPanel ?? (_dataPanel = new PlotConnectorDataPanel()); }
        }

        public List<Point> UserVertices
        {
            get { return _userVertices; }
            set { _userVertices = value; }
        }

        public List<Point> PathVertices { get; private set; }

        public Guid Uid { get; }

        /// <summary>
        /// Length is stored only in the data panel, so setting it goes through the panel.
        /// </summary>
        public double Length
        {
            get { return DataPanel.Length; }
            set { DataPanel.Length = value; }
        }

        public int Bends
        {
            get { return DataPanel.Bends; }
        }

        public int DiameterGas
        {
            get { return _diameters.DiameterGasLow; }
            private set { _diameters.DiameterGasLow = value; }
        }

        public int DiameterGasHigh
        {
            get { return _diameters.DiameterGasHigh; }
            private set { _diameters.DiameterGasHigh = value; }
        }

        public int DiameterLiquid
        {
            get { return _diameters.DiameterLiquid; }
            private set { _diameters.DiameterLiquid = value; }
        }

        public bool HasDiameterGasHigh
        {
            // -1 marks a missing gas-high diameter, as set in the constructor.
            get { return DiameterGasHigh != -1; }
        }

        public DiameterSet Diameters
        {
            get { return _diameters; }
        }

        public bool IsPlotEnabled
        {
            get { return _isPlotEnabled; }
            set
            {
                // The enabled state is pushed to this connector's panel and to every dependent
                // panel before restyling.
                _isPlotEnabled = value;
                DataPanel.IsPlotEnabled = value;
                foreach (var panel in DependantConnections.Where(c => c.Item5 != null).Select(c => c.Item5))
                {
                    panel.IsPlotEnabled = value;
                }
                this.UpdatePathStyle();
            }
        }

        public bool IsPlotVisible
        {
            get { return _isPlotVisible; }
            set
            {
                _isPlotVisible = value;
                DataPanel.IsPlotVisible = value;
                foreach (var panel in DependantConnections.Where(c => c.Item5 != null).Select(c => c.Item5))
                {
                    panel.IsPlotVisible = value;
                }

                // Hiding collapses both the pipe and the dependent lines, so they also take no
                // layout space.
                if (_isPlotVisible)
                {
                    ConnectorPath.Visibility = Visibility.Visible;
                    DependentsPaths.Visibility = Visibility.Visible;
                    return;
                }

                ConnectorPath.Visibility = Visibility.Collapsed;
                DependentsPaths.Visibility = Visibility.Collapsed;
            }
        }

        public bool IsPrintEnabled
        {
            get { return _isPrintEnabled; }
            set
            {
                // Print mode is forwarded to the panel, then the paths switch to or back from
                // print colours.
                _isPrintEnabled = value;
                DataPanel.PrintStyleEnabled = value;
                this.UpdatePrintStyle();
            }
        }

        public string GetFormattedDiameterText()
        {
            return DataPanel?.DiameterText;
        }

        public IEnumerable<PlotElement> GetConnectedElements()
        {
            // Yields up to two elements, skipping a port without a parent element.
            if (StartPort.ParentElement != null)
                yield return StartPort.ParentElement;
            if (TargetPort.ParentElement != null)
                yield return TargetPort.ParentElement;
        }

        public override string ToString()
        {
            return string.Format("[{0}], Length: {1}, Diameter: {2}", GetType().Name,
                DataPanel.Length, string.Format("({0} / {1})", this.DiameterLiquid, this.DiameterGas));
        }

        /// <summary>
        /// Nimmt diese Connection aus allen Listenern aus, die nicht von GC abgeräumt werden.
        /// </summary>
        public void Cleanup()
        {
            // Detaches from the singleton and from the panel's events, then disposes the panel;
            // call it when the connector is removed, or the scale event keeps it referenced.
            PlanManager.Instance.PlotScaleChanged -= OnPlotScaleChanged;
            DataPanel.LengthChanged -= DataPanel_LengthChanged;
            DataPanel.Loaded -= this.DataPanel_Loaded;

            _dataPanel?.Cleanup();
            _dataPanel = null;
        }

        private void OnPlotScaleChanged(object sender, EventArgs e)
        {
            // Thickness depends on the plot scale, so both stroke width and edge mode are
            // refreshed.
            this.UpdatePathStyle();
            this.SetAliasedMode();
        }

        private void DataPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // One-shot handler: unsubscribing first means later Loaded events of the panel do not
            // rebuild the route again.
            DataPanel.Loaded -= this.DataPanel_Loaded;
            ConstructConnector();
        }

        private void DataPanel_LengthChanged(object sender, EventArgs e)
        {
            // A length change rebuilds the route, refreshes descendant panels of both elements,
            // marks the plan as changed and notifies static listeners.
            ConstructConnector();
            StartPort?.ParentElement?.UpdateDescendantsDataPanels();
            TargetPort?.ParentElement?.UpdateDescendantsDataPanels();
            PlanManager.Instance.IsChangedPlan = true;
            OnLengthChanged();
        }

        private static void OnLengthChanged()
        {
            LengthChanged?.Invoke(null, EventArgs.Empty);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // One-shot: IsLoaded is set on the path's first Loaded event and the handler removes
            // itself.
            IsLoaded = true;
            if (sender is Path path)
                path.Loaded -= OnLoaded;
        }

        /// <summary>
        /// Adds a collateral connection to this plot conneciton.
        /// </summary>
        /// <param name="port1">The start port.</param>
        /// <param name="port2">The end port.</param>
        /// <param name="pipe">The calculated pipe to be added.</param>
        public void AddDependentConnection(ConnectionPort port1, ConnectionPort port2, IPipe pipe, bool isConnectionPart, PlotConnectorDataPanel dataPanel, uint owner)
        {
            // Only stores the entry; the offset line appears on the next ConstructConnector call,
            // and adding the same tuple twice keeps both copies.
            DependantConnections.Add(Tuple.Create(port1, port2, pipe, isConnectionPart, dataPanel, owner));
        }

        public void RemoveDependentConnection(Tuple<ConnectionPort, ConnectionPort, IPipe, bool, PlotConnectorDataPanel, uint> dc)
        {
            // Unknown entries are ignored. The dependents geometry is cleared first because
            // ConstructConnector only replaces it while entries remain, so removing the last one
            // would otherwise leave its line drawn.
            if (DependantConnections.Contains(dc))
            {
                dc.Item5?.Cleanup();
                DependantConnections.Remove(dc);
                DependentsPaths.Data = null;
                this.ConstructConnector();
            }
        }

        public List<Tuple<ConnectionPort, ConnectionPort, IPipe, bool, PlotConnectorDataPanel, uint>> DependantConnections
        {
            // Created on first access, so callers never see null.
            get { return _dependantConnections ?? (_dependantConnections = new List<Tuple<ConnectionPort, ConnectionPort, IPipe, bool, PlotConnectorDataPanel, uint>>()); }
            private set { _dependantConnections = value; }
        }
        public bool IsInvalid
        {
            get { return _isInvalid; }
            set
            {
                // Invalid state turns the stroke red via UpdatePathStyle and marks the panel's
                // length as invalid.
                _isInvalid = value;
                this.UpdatePathStyle();
                this.DataPanel.LengthIsInvalid = value;
            }
        }

        public CoolingCycle Cycle
        {
            get
            {
                // Returns the cycle both elements share, or the one cycle present when only one
                // element has a cycle; two different cycles give null.
                var cycleA = StartPort?.ParentElement?.Cycle;
                var cycleB = TargetPort?.ParentElement?.Cycle;
                if (cycleA == null && cycleB == null) return null;
                if (cycleA != null)
                {
                    if (cycleB == null || cycleA == cycleB) return cycleA;
                }
                if (cycleA != null) return null;
                return cycleB;
            }
        }

        public bool IsParallelConnection(Tuple<ConnectionPort, ConnectionPort, IPipe, bool, PlotConnectorDataPanel, uint> dp)
        {
            // True only for a non-null entry whose isConnectionPart flag is false; a null entry
            // gives false.
            return dp?.Item4 == false;
        }

        /// <summary>
        /// Outside a bulk action this always returns false. Inside one, the first call records the
        /// id and returns false, and every later call with the same id returns true.
        /// </summary>
        private bool CurrentActionHandled()
        {
            if (CurrentBulkActionId != Guid.Empty)
            {
                if (_bulkActionIds.Contains(CurrentBulkActionId)) return true;
                _bulkActionIds.Add(CurrentBulkActionId);
            }

            return false;
        }

        public static Guid CurrentBulkActionId { get; private set; }

        /// <summary>
        /// While an id is set, each connector rebuilds or restyles at most once for it.
        /// </summary>
        public static void BeginBulkAction(Guid bulkId)
        {
            CurrentBulkActionId = bulkId;
        }

        public static void EndBulkAction(Guid bulkId)
        {
            // Resets to Guid.Empty whatever id is passed, which turns the once-per-batch guard off
            // for every connector.
            CurrentBulkActionId = Guid.Empty;
        }
    }
}
