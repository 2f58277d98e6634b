using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Misaro.CoolingLoad;
using Misaro.Floorplan.Controls;
using Misaro.Utils;

namespace Misaro.Floorplan
{
    /// <summary>
    /// Polygon for a room, whose edges are walls. It holds the room's name, shown at its centre of
    /// mass, and what lies below its floor and above its ceiling for the cooling load.
    /// </summary>
    public class RoomDrawing : FPDrawing, IPropertyControlHandler
    {
        private string _roomName;
        private CLPropertyItem _floorBehind;
        private CLPropertyItem _ceilingBehind;

        /// <summary>
        /// Raised when the name or a cooling load property changes.
        /// </summary>
        public event EventHandler<EventArgs> RoomPropertyChanged = delegate { };

        public TextBlock TBCaption { get; private set; }

        public string RoomName
        {
            get { return _roomName; }
            set
            {
                _roomName = value;
                if (TBCaption != null)
                {
                    TBCaption.Text = _roomName;
                    ArrangeElements();
                }
                OnRoomPropertyChanged();
            }
        }

        /// <summary>
        /// What lies below the floor. Starts with the default item of the "FloorBehind" category.
        /// </summary>
        public CLPropertyItem FloorBehind
        {
            get { return _floorBehind; }
            set { _floorBehind = value; OnRoomPropertyChanged(); }
        }

        /// <summary>
        /// What lies above the ceiling. Starts with the default item of the "CeilingBehind" category.
        /// </summary>
        public CLPropertyItem CeilingBehind
        {
            get { return _ceilingBehind; }
            set { _ceilingBehind = value; OnRoomPropertyChanged(); }
        }

        /// <summary>
        /// The room is named by the footprint's counter ("Raum 1", "Raum 2", ...).
        /// </summary>
        public RoomDrawing(IEnumerable<ControlPoint> points, FootPrint parentFootPrint) : this(points, parentFootPrint, null)
        {
        }

        /// <summary>
        /// A null or empty name is replaced by the footprint's next automatic room name.
        /// </summary>
        public RoomDrawing(IEnumerable<ControlPoint> points, FootPrint parentFootPrint, string roomName) : base(points, parentFootPrint)
        {
            CoolingLoadManager.Init();
            _floorBehind = CLProperty.GetPropertyByKey("FloorBehind").DefaultItem;
            _ceilingBehind = CLProperty.GetPropertyByKey("CeilingBehind").DefaultItem;

            TBCaption = new TextBlock();
            TBCaption.Loaded += Caption_Loaded;
            parentFootPrint.InfoLayer.Children.Add(TBCaption);

            RoomName = string.IsNullOrEmpty(roomName) ? parentFootPrint.GetAutoRoomName() : roomName;
        }

        /// <summary>
        /// Rooms of all footprints that have the given point as a corner.
        /// </summary>
        public static IEnumerable<RoomDrawing> GetRoomDrawingsByControlPoint(ControlPoint cp)
        {
            return GetDrawingsByControlPoint(cp).OfType<RoomDrawing>();
        }

        public UserControl GetPropertyControl()
        {
            // The panel is shared; the previous room is let go first, so it no longer writes its
            // name into the panel.
            if (FPRoomControl.Room != null)
                FPRoomControl.Clear();
            return FPRoomControl.GetInstance(this);
        }

        public override void ArrangeElements()
        {
            Point pInside = GeometryHelper.GetPolygonCenterOfMass(Drawing);
            if (TBCaption != null)
            {
                try
                {
                    TBCaption.Measure(new Size());
                    TBCaption.Arrange(new Rect());
                    Canvas.SetLeft(TBCaption, pInside.X - TBCaption.ActualWidth / 2);
                    Canvas.SetTop(TBCaption, pInside.Y - TBCaption.ActualHeight / 2);
                }
                catch
                { }
            }
        }

        /// <summary>
        /// The copy keeps name and cooling load properties; null if a corner has no counterpart.
        /// </summary>
        public override FPDrawing Clone(Dictionary<ControlPoint, ControlPoint> relatedCPs, FootPrint fpTarget)
        {
            List<ControlPoint> cps = GetClonedControlPoints(relatedCPs);
            if (cps == null)
                return null;
            RoomDrawing rd = new RoomDrawing(cps, fpTarget, RoomName);
            rd.FloorBehind = FloorBehind;
            rd.CeilingBehind = CeilingBehind;
            return rd;
        }

        /// <summary>
        /// The edges of a room are walls. A line that already joins the two points is taken as it
        /// is.
        /// </summary>
        protected override void CreateControlLine(ControlPoint cpFrom, ControlPoint cpTo)
        {
            ControlLine cl = Wall.Create(ParentFootPrint, cpFrom, cpTo);
            if (cl != null && !ControlLines.Contains(cl))
            {
                cl.Removed += ControlLine_Removed;
                ControlLines.Add(cl);
            }
        }

        protected override void RemoveAllVisuals()
        {
            VisualHelper.RemoveFromParent(TBCaption);
            base.RemoveAllVisuals();
        }

        protected override void SetSelect(bool select)
        {
            base.SetSelect(select);
            Drawing.Fill = (select ? FPStyleManager.BrushDrawingSelectedFill : FPStyleManager.BrushRoomInside);
        }

        private void OnRoomPropertyChanged()
        {
            FPManager.IsChangedFloorPlan = true;
            RoomPropertyChanged.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Runs once. After loading, the caption has a real size to centre with.
        /// </summary>
        private void Caption_Loaded(object sender, RoutedEventArgs e)
        {
            TBCaption.Loaded -= Caption_Loaded;
            ArrangeElements();
        }
    }
}
