using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Misaro.Core;
using Misaro.Media;
using Misaro.Properties;
using Misaro.Tracing;

namespace Misaro.Plot
{
    /// <summary>
    /// A connection point on a PlotElement. It holds at most one PlotConnector, and its shapes show
    /// whether it is free, busy or blocked.
    /// </summary>
    public sealed class ConnectionPort : Control
    {
        /// <summary>
        /// Since there is no global mechanism to return unique IDs this will track the last global portID that was issued.
        /// </summary>
        private static uint _lastGlobalPortId;

        ///<summary>The type of the port (primary or secondary)</summary>
        public ConnectionType PortType;

        /// <summary>The direction of the port (which direction it is pointing at)</summary>
        public Direction Direction;

        /// <summary>The element this port belongs to</summary>
        public PlotElement ParentElement;

        /// <summary>The connection between the two ConnectionPorts can be null if the port is not conected</summary>
        private PlotConnector _connection;

        /// <summary>Determines if this port is blocked and unusable (prevents a port from being used even without a connection)</summary>
        private bool _blocked; 
        
        // Events
        public event EventHandler<ConnectionPortEventArgs> PortConnected;
        public event EventHandler<ConnectionPortEventArgs> PortDisconnected;
        /// <summary>
        /// Static, so it fires for every port on both connect and disconnect. Subscribers stay
        /// referenced until they unsubscribe.
        /// </summary>
        public static event EventHandler<ConnectionPortEventArgs> IsConnectedChanged;
                
        /// <summary>Identifier of this port (unique within each control)</summary>
        public uint PortId { get; private set; }

        /// <summary>Gets the unique Global ConnectionPort ID for this port.</summary>
        public uint GlobalPortId { get; private set; }

        /// <summary>Gets the internal position of the ConnectionPort relative to its parent</summary>
        public Point InnerPosition
        {
            get
            {
                // Canvas.GetLeft and GetTop return NaN when no position was set.
                return new Point(Canvas.GetLeft(this), Canvas.GetTop(this));
            }

            set
            {
                Canvas.SetLeft(this, value.X);
                Canvas.SetTop(this, value.Y);
            }
        }

        /// <summary>Gets the position of the ConnectionPort on the Canvas rounded to whole numbers</summary>
        public Point Position
        {
            get
            {
                // Without a parent element, or when that element's parent is not a Canvas, the
                // result is (0,0).
                var parentCanvas = ParentElement?.Parent as Canvas;
                if (parentCanvas != null)
                {
                    var mt = TransformToAncestor(parentCanvas) as MatrixTransform;
                    if (mt != null)
                    {
                        // Maps this control's top-left corner to canvas coordinates and rounds it
                        // before any grid snap.
                        var point = mt.Transform(new Point());
                        point.X = Math.Round(point.X);
                        point.Y = Math.Round(point.Y);

                        if (PositionCanFloat)
                        {
                            var floor = ParentElement?.ParentFloor;
                            if (floor != null)
                            {
                                return floor.GetSnapToGridPosition(point);
                            }
                        }
                        return point;
                    }

                    // Fallback for a non-matrix transform: the parent offset plus the inner
                    // offset. It is skipped for a rotated parent, which then yields (0,0).
                    if ((ParentElement.LayoutTransform is RotateTransform) == false)
                    {
                        return new Point(
                            Math.Round(Canvas.GetLeft(ParentElement) + InnerPosition.X), 
                            Math.Round(Canvas.GetTop(ParentElement) + InnerPosition.Y)
                        );
                    }
                }

                return new Point();
            }
        }

        /// <summary>
        /// If this property is turned on then when Position is calculated through transform matrix it will be floated to snap the grid in the root floor.
        /// </summary>
        public bool PositionCanFloat { get; internal set; }
        public int AdditionalDistance { get; set; }

        ///<summary>Gets or sets the PlotConnector of this port, setting will update the port UI</summary>
        public PlotConnector Connection
        {
            get { return _connection; }
            set
            {
                // Assigning only refreshes the shapes; it does not touch the remote port or raise
                // events.
                _connection = value;
                UpdateButtons();
            }
        }

        /// <summary>Determines if this port is blocked and unusable (prevents a port from being used even without a connection)</summary>
        public bool Blocked
        {
            get { return _blocked; }
            set
            {
                _blocked = value;
                UpdateButtons();
            }
        }

        ///<summary>Gets a value indicating if this port is busy (already has a connection or is blocked)</summary>
        public bool Busy { get { return HasConnection || Blocked; } }

        ///<summary>Gets a value inidcating if this port has a connection</summary>
        public bool HasConnection { get { return Connection != null; } }

        ///<summary>Gets the PlotElement to which this port is connected</summary>
        public PlotElement RemoteElement
        {
            get
            {
                if (HasConnection)
                {
                    // Whichever end is not this port is the remote one; when this port is the
                    // StartPort, the target side is returned.
                    if (Connection.StartPort != this)
                    {
                        return Connection.StartPort.ParentElement;
                    }
                    return Connection.TargetPort.ParentElement;
                }
                return null;
            }
        }

        ///<summary>Gets the ConnectionPort to which this port is connected</summary>
        public ConnectionPort RemotePort
        {
            get
            {
                if (HasConnection)
                {
                    if (Connection.StartPort != this)
                    {
                        return Connection.StartPort;
                    }
                    return Connection.TargetPort;
                }
                return null;
            }
        }

        public Shape ShapeFree { get; private set; }
        public Shape ShapeBusy { get; private set; }
        public Shape ShapeFreeOver { get; private set; }
        public Shape ShapeBusyOver { get; private set; }
        public Shape ShapeBlocked { get; private set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="portId">UInt identifier (unique for each control)</param>
        /// <param name="parent">PlotElement to which this ConnectionPort belongs</param>
        /// <param name="portType">Type of the port (primary, secondary)</param>
        public ConnectionPort(uint portId, PlotElement parent, ConnectionType portType)
        {
            var template = Application.Current.Resources["PlotShapePort"] as ControlTemplate;
            if (template != null)
            {
                Template = template;
            }

            PortId = portId;
            // The pre-increment makes the first issued id 1. All ports share one static counter.
            GlobalPortId = ++_lastGlobalPortId;
            ParentElement = parent;
            PortType = portType;
            Direction = Direction.Unspecified;
            // This runs UpdateButtons before the template is applied; its null check skips the
            // work until the shapes exist.
            Blocked = false;

            // Hover handlers are attached only once the control has loaded.
            Loaded += ConnectionPort_Loaded;
        }

        /// <summary>
        /// Connects this port to the specified target port, creating a new PlotConnector
        /// </summary>
        /// <param name="targetPort">Port to connect to</param>
        public PlotConnector ConnectTo(ConnectionPort targetPort)
        {
            return ConnectTo(targetPort, new System.Collections.Generic.List<Point>());
        }

        /// <summary>
        /// Connects this port to the specified target port, creating a new PlotConnector with the specified vertices
        /// </summary>
        /// <param name="targetPort">Port to connect to</param>
        /// <param name="vertices">List of vertices to pass to the connector</param>
        public PlotConnector ConnectTo(ConnectionPort targetPort, System.Collections.Generic.List<Point> vertices)
        {
            // Performs no CanConnect or Busy check; callers decide whether the connection is
            // allowed.
            var connection = new PlotConnector(this, targetPort, vertices, ConnectionRouteType.Orthogonal);

            // Position relies on TransformToAncestor, which reflects the last layout pass.
            // Updating both parents before the events fire lets handlers read current positions.
            ParentElement.UpdateLayout();
            targetPort.ParentElement.UpdateLayout();

            OnConnected();
            targetPort.OnConnected();

            return connection;
        }

        /// <summary>
        /// Locates the port to which this port is connected and clears the connection on both ports
        /// </summary>
        public void Disconnect()
        {
            if (Connection != null)
            {
                // Both ends are cleared before any event fires, so handlers on either port already
                // see HasConnection as false.
                var remotePort = Connection.StartPort == this ? Connection.TargetPort : Connection.StartPort;
                remotePort.Connection = null;
                Connection = null;

                // The remote port is notified before this one.
                remotePort.OnDisconnected();
                OnDisconnected();
            }
        }

        /// <summary>
        /// Raise connection events for port connect.
        /// </summary>
        private void OnConnected()
        {
            var args = new ConnectionPortEventArgs(this);
            PortConnected?.Invoke(this, args);
            IsConnectedChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Raise connection events for port disconnect.
        /// </summary>
        private void OnDisconnected()
        {
            var args = new ConnectionPortEventArgs(this);
            PortDisconnected?.Invoke(this, args);
            IsConnectedChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Uses the parent PlotElement and the specified target port to determine if this port can connect to it
        /// </summary>
        /// <param name="portTo">Port to connect to</param>
        public bool CanConnect(ConnectionPort portTo)
        {
            // Busy ports are refused silently; the other refusals show a pointer message.
            if (Busy || portTo.Busy)
            {
                return false;
            }

            if (ParentElement == portTo.ParentElement)
            {
                PointerMessage.SetMessage(Misaro.Properties.Resources.Warning_CannotConnectToSelf, Misaro.Properties.Resources.Title_CannotConnectPipe);
                return false;
            }

            // An unspecified port type skips the hierarchy check; two equal specified types are
            // refused.
            if (PortType != ConnectionType.Unspecified && PortType == portTo.PortType)
            {
                PointerMessage.SetMessage(Misaro.Properties.Resources.Warning_CannotConnectBecauseOfHierarchyConflict, Misaro.Properties.Resources.Title_CannotConnectPipe);
                return false;
            }

            // The final decision is left to the parent element.
            return ParentElement.CanConnect(this, portTo);
        }

        public void Cleanup()
        {
            // Removing a handler that is not attached does nothing, so this works before or after
            // the first Loaded.
            Loaded -= ConnectionPort_Loaded;
            MouseEnter -= ConnectionPort_MouseEnter;
            MouseLeave -= ConnectionPort_MouseLeave;
        }

        /// <summary>
        /// Attempts to locate shapes by name in the control template
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Any shape missing from the template stays null.
            ShapeFree = Template.FindName("tplShapeFree", this) as Shape;
            ShapeBusy = Template.FindName("tplShapeBusy", this) as Shape;
            ShapeFreeOver = Template.FindName("tplShapeFreeOver", this) as Shape;
            ShapeBusyOver = Template.FindName("tplShapeBusyOver", this) as Shape;
            ShapeBlocked = Template.FindName("tplShapeBlocked", this) as Shape;
            // Hover shapes start hidden; only mouse hover shows them.
            if (ShapeFreeOver != null)
            {
                ShapeFreeOver.Visibility = Visibility.Hidden;
            }

            if (ShapeBusyOver != null)
            {
                ShapeBusyOver.Visibility = Visibility.Hidden;
            }

            UpdateButtons();
        }

        /// <summary>
        /// Updates the UI shape of the port (free, busy or blocked)
        /// </summary>
        public void UpdateButtons()
        {
            // Nothing changes until both the free and the busy shapes are found.
            if (ShapeFree != null && ShapeBusy != null)
            {
                if (Busy)
                {
                    ShapeFree.Visibility = Visibility.Hidden;
                    if (Blocked)
                    {
                        ShapeBlocked.Visibility = Visibility.Visible;
                        ShapeBusy.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        ShapeBlocked.Visibility = Visibility.Hidden;
                        ShapeBusy.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    ShapeFree.Visibility = Visibility.Visible;
                    ShapeBusy.Visibility = Visibility.Hidden;
                    ShapeBlocked.Visibility = Visibility.Hidden;
                }
            }
        }

        private void ConnectionPort_Loaded(object sender, RoutedEventArgs e)
        {
            // Detaches itself so the hover handlers are added only once, even if the control loads
            // again.
            Loaded -= ConnectionPort_Loaded;
            MouseEnter += ConnectionPort_MouseEnter;
            MouseLeave += ConnectionPort_MouseLeave;
        }

        private void ConnectionPort_MouseEnter(object sender, MouseEventArgs e)
        {
            // A connected port shows the busy hover; a blocked port without a connection shows no
            // hover.
            if (HasConnection)
            {
                ShapeBusyOver.Visibility = Visibility.Visible;
            }
            else if (!Blocked)
            {
                ShapeFreeOver.Visibility = Visibility.Visible;
            }
        }

        private void ConnectionPort_MouseLeave(object sender, MouseEventArgs e)
        {
            // Both hover shapes are hidden whatever the port state.
            ShapeBusyOver.Visibility = Visibility.Hidden;
            ShapeFreeOver.Visibility = Visibility.Hidden;
        }
    }

    public class ConnectionPortEventArgs : EventArgs
    {
        private readonly ConnectionPort _cPort;

        /// <summary>
        /// Stays null for the connect and disconnect events raised by ConnectionPort.
        /// </summary>
        public MouseEventArgs MouseArgs;

        ///<summary>Gets the port to which the event applies</summary>
        public ConnectionPort Port { get { return _cPort; } }

        ///<summary>Initializes a new instance of the ConnectionPortEventArgs class</summary>
        ///<param name="cPort">The ConnectionPort that fired the event</param>
        ///<param name="e">Event info for any mouse event (if applicable, otherwise null)</param>
        public ConnectionPortEventArgs(ConnectionPort cPort, MouseEventArgs e)
        {
            _cPort = cPort;
            MouseArgs = e;
        }

        ///<summary>Initializes a new instance of the ConnectionPortEventArgs class</summary>
        ///<param name="cPort">The ConnectionPort that fired the event</param>
        public ConnectionPortEventArgs(ConnectionPort cPort) : this(cPort, null)
        {
        }
    }

}
