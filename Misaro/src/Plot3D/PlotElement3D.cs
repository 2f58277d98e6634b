/*
 * Builds the WPF 3D visuals for plan elements. PlotElement3D keeps a link to its 2D element and
 * owns a group of scale, rotation and translation transforms, exposed through its scale, rotation
 * and offset properties. Subclasses fill Content or Children either from mesh templates in the
 * shared Meshes dictionary or from generated geometry. Plan points map to the 3D X and Z axes,
 * with Y as height, so the generated ports and pipes lie at y = 0. Meshes must be assigned before
 * elements are constructed; otherwise the template-based elements stay empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Misaro.Controls;
using Misaro.Core;
using Misaro.Data;
using Misaro.Plot;
using Misaro.Utils;

namespace Misaro.Plot3D
{
    internal class PlotConnector3D : ModelVisual3D
    {
        public static PlotConnector3D ConstructConnector(List<Point3D> points)
        {
            PlotConnector3D conn = new PlotConnector3D();
            return conn;
        }
    }

    /// <summary>
    /// Base class for the 3D plan elements. Derived constructors run after this constructor has
    /// installed the transform group, so they can draw or add templates right away.
    /// </summary>
    public class PlotElement3D : ModelVisual3D
    {
        #region Member

        /// <summary>
        /// Shared by all instances and read during construction by AddTemplate and by the floor and
        /// outdoor-unit code; while it is null, those elements get no template geometry.
        /// </summary>
        public static System.Windows.ResourceDictionary Meshes = null;
        public static double PipeRadius;

        // transformations
        private ScaleTransform3D _tfmScale;
        private RotateTransform3D _tfmRotate;
        private TranslateTransform3D _tfmOffset;
        /// <summary>
        /// Becomes true on the first OffsetY assignment and is never reset. Callers can therefore
        /// tell an element placed on purpose from one left at the default, even when the value
        /// written was 0.
        /// </summary>
        private bool _isSetY;

        // the Bounds of the geometry without any transformation
        protected Rect3D _actualBounds;

        /// <summary>
        /// Local offset of the port in mm (y offset!)
        /// </summary>
        public double LocalPortOffsetY;

        private Misaro.Plot.PlotElement _plotElement2D;

        #endregion

        #region Properties

        public double ScaleX
        {
            get { return _tfmScale.ScaleX; }
            set { _tfmScale.ScaleX = value; }
        }

        public double ScaleY
        {
            get { return _tfmScale.ScaleY; }
            set { _tfmScale.ScaleY = value; }
        }

        public double ScaleZ
        {
            get { return _tfmScale.ScaleZ; }
            set { _tfmScale.ScaleZ = value; }
        }

        public Rotation3D Rotation
        {
            get { return _tfmRotate.Rotation; }
            set { _tfmRotate.Rotation = value; }
        }

        public double OffsetX
        {
            get { return _tfmOffset.OffsetX; }
            set { _tfmOffset.OffsetX = value; }
        }

        public bool IsSetY { get { return _isSetY; } }

        public double OffsetY
        {
            get { return _tfmOffset.OffsetY; }
            set
            {
                _tfmOffset.OffsetY = value;
                if (!_isSetY)
                {
                    _isSetY = true;
                }
            }
        }

        public double OffsetZ
        {
            get { return _tfmOffset.OffsetZ; }
            set { _tfmOffset.OffsetZ = value; }
        }

        public Point3D CenterPoint
        {
            get
            {
                // The centre comes from the descendant bounds, so it reflects the geometry held at
                // the time of the call: bounds starting at X = 2 with SizeX = 10 give a centre X
                // of 7.
                var bounds = GetBounds();
                return new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
            }
        }

        /// <summary>
        /// Global offset of the port in mm (y offset!)
        /// </summary>
        public double GlobalPortOffsetY
        {
            // With OffsetY 12 and LocalPortOffsetY 3, this returns 15.
            get { return OffsetY + LocalPortOffsetY; }
        }

        public Misaro.Plot.PlotElement PlotElement2D
        {
            get
            {
                return _plotElement2D;
            }
            protected set
            {
                _plotElement2D = value;
            }
        }

        #endregion

        public PlotElement3D(PlotElement pe)
        {
            PlotElement2D = pe;

            // The event is static, so this subscription keeps the instance reachable until the
            // handler runs and removes it.
            PlotElement.ElementDestroyed += _plotElement2D_ElementDestroyed;

            _actualBounds = new Rect3D();

            // A Transform3DGroup applies its children in order, so geometry is scaled first, then
            // rotated about the origin, then moved by the offset. Swapping the order would rotate
            // the offset as well.
            Transform3DGroup gr = new Transform3DGroup();

            _tfmScale = new ScaleTransform3D();
            gr.Children.Add(_tfmScale);

            _tfmRotate = new RotateTransform3D();
            gr.Children.Add(_tfmRotate);

            _tfmOffset = new TranslateTransform3D();
            gr.Children.Add(_tfmOffset);

            // The scale, rotation and offset properties write straight into these three objects,
            // so replacing Transform would cut them off from the visual.
            Transform = gr;
        }

        /// <summary>
        /// Bounds includes all transformations added from this class and from the visual3d itself
        /// </summary>
        /// <returns></returns>
        public Rect3D GetBounds()
        {
            return VisualTreeHelper.GetDescendantBounds(this);
        }

        /// <summary>
        /// Add transformations to the TransformGroup.
        /// !!!Must be run before any other access on Transform!!! Otherwise the Transformgroup will be destroyed. This logic must be changed.
        /// </summary>
        /// <param name="tfm"></param>
        public virtual void AddTransform(Transform3D tfm)
        {
            // The added transform goes after the translation, so it acts on the element that is
            // already placed. If Transform is no longer a group, the call does nothing.
            if ((Transform as Transform3DGroup) is Transform3DGroup gr)
            {
                gr.Children.Add(tfm);
            }
        }

        protected virtual void AddTemplate(string templateName)
        {
            if (Meshes != null)
            {
                // A Model3D resource becomes this element's Content, and a ModelVisual3D resource
                // is added as a child. A missing key or any other resource type leaves the element
                // unchanged.
                if (Meshes[templateName] as Model3D is Model3D model)
                {
                    Content = model;
                }
                else if (Meshes[templateName] as ModelVisual3D is ModelVisual3D visual)
                {
                    Children.Add(visual);
                }
            }
        }

        /// <summary>
        /// After saving meshes into the dictionary we have to remove all added transformations, 
        /// otherwise they will be copied, too.
        /// </summary>
        public void RemoveLocalTransforms()
        {
            RemoveLocalTransforms(this);
        }

        /// <summary>
        /// recursive method
        /// </summary>
        /// <param name="parent"></param>
        private void RemoveLocalTransforms(ModelVisual3D parent)
        {
            // remove local transformations from all children
            foreach (Visual3D child in parent.Children)
            {
                // Only the children are cleared; this element's own transform group stays. The
                // walk goes depth-first through nested ModelVisual3D children.
                child.Transform = null;

                if (child is ModelVisual3D visual)
                {
                    RemoveLocalTransforms(visual);
                }
            }
        }

        protected void CreatePort(Model3DGroup mg, double xFrom, double zFrom, double xTo, double zTo)
        {
            // The plan coordinates go to 3D X and Z at height 0, and the port uses the copper
            // material. The other numbers are passed unchanged to Preview3D.CreateCylinder.
            mg.Children.Add(new GeometryModel3D(Preview3D.CreateCylinder(1.5, new Point3D(xFrom, 0.0, zFrom),
                    new Point3D(xTo, 0.0, zTo), 10), MaterialManager.Copper));
        }

        private void _plotElement2D_ElementDestroyed(object sender, EventArgs e)
        {
            // The handler unsubscribes itself and drops the reference, so PlotElement2D reads null
            // from then on.
            PlotElement.ElementDestroyed -= _plotElement2D_ElementDestroyed;
            _plotElement2D = null;
        }
    }

    /// <summary>
    /// Draws the element from its ports: a short copper stub for each port, plus a gray plate
    /// around all the port positions.
    /// </summary>
    internal class PlotElement3DBC : PlotElement3D
    {
        public PlotElement3DBC(PlotElementBC peBC) : base(peBC)
        {
            Draw();
        }

        private void Draw()
        {
            if (PlotElement2D as PlotElementBC is PlotElementBC bc)
            {
                const double portLength = 4.0;
                const double height = 7.0;     // height in mm

                List<Point> ptsPlane = new List<Point>();
                Model3DGroup mg = new Model3DGroup();
                Point min = new Point(double.PositiveInfinity, double.PositiveInfinity);
                Point max = new Point(double.NegativeInfinity, double.NegativeInfinity);

                // Each port gets a 4-unit stub along its direction, and its start point widens the
                // min/max box that sets the plate's size.
                foreach (ConnectionPort port in bc.Ports)
                {
                    Point start = port.Position;
                    // create the port
                    Vector dir = TransformHelper.GetVectorFromDirection(port.Direction) * portLength;
                    CreatePort(mg, start.X, start.Y, start.X + dir.X, start.Y + dir.Y);

                    // calculate min and max point of content
                    if (start.X < min.X)
                    {
                        min.X = start.X;
                    }

                    if (start.Y < min.Y)
                    {
                        min.Y = start.Y;
                    }

                    if (start.X > max.X)
                    {
                        max.X = start.X;
                    }

                    if (start.Y > max.Y)
                    {
                        max.Y = start.Y;
                    }
                }

                ptsPlane = new List<Point>();
                Rect rect = new Rect(min, max);
                // The box grows by 3 on every side, so ports at (0,0) and (10,4) give a plate from
                // (-3,-3) to (13,7).
                rect.Inflate(3, 3);
                ptsPlane.Add(rect.BottomLeft);
                ptsPlane.Add(rect.BottomRight);
                ptsPlane.Add(rect.TopRight);
                ptsPlane.Add(rect.TopLeft);

                // The four corners of the rectangle go to ExtrudeWithSides together with -3.5 and
                // 7.0, both derived from the 7 mm height.
                mg.Children.Add(new GeometryModel3D(Preview3D.ExtrudeWithSides(ptsPlane, -(height / 2), height), MaterialManager.GrayMetal));

                // Stubs and plate sit in one group, so they move together under the element's
                // transforms.
                Content = mg;
            }
        }
    }

    /// <summary>
    /// The ExternalConnector is drawn automatically by the tree
    /// </summary>
    internal class PlotElement3DExternalConnector : PlotElement3D
    {
        public PlotElement3DExternalConnector(PlotElementExternalConnector pe, bool drawElement)
            : base(pe)
        {
            // A connector that is a T piece, or one created with drawElement set to false, gets no
            // template geometry.
            if (drawElement && !pe.IsTPiece)
            {
                AddTemplate("mgExternalConnector");
            }
        }

        /// <summary>
        /// This variant never draws anything; its visual stays empty.
        /// </summary>
        public PlotElement3DExternalConnector(PlotElementExternalSubConnector pe, bool drawElement)
            : base(pe)
        { }
    }

    internal class PlotElement3DFloor : PlotElement3D
    {
        /// <summary>
        /// Passes null to the base, so a floor has no linked 2D element.
        /// </summary>
        public PlotElement3DFloor(PlotElement pe, string floorName, double areaWidth, double areaHeight, double floorHeight) : base(null)
        {
            // Without Meshes, or when either label mesh is missing, Content is never set and not
            // even the floor plane is shown.
            if (Meshes != null)
            {
                GeometryModel3D floor = CreateFloorPlane(areaWidth, areaHeight);

                if (Meshes["meshFloorLabel"] as MeshGeometry3D is MeshGeometry3D floorLabel
                    && Meshes["meshFloorHeightLabel"] as MeshGeometry3D is MeshGeometry3D heightLabel
                    && floor != null)
                {
                    // The transparent 360 by 10 rectangle gives the visual brush a fixed minimum
                    // content area, so a short floor name is not stretched across the whole label
                    // mesh.
                    var rect = new Rectangle() { Width = 360, Height = 10, Fill = Brushes.Transparent };
                    var textblock = new TextBlock() { Text = floorName, Foreground = Brushes.LightGray };
                    var canvas = new Canvas() { Children = { rect, textblock } };

                    VisualBrush vbLabel = new VisualBrush(canvas);
                    // The cache hint lets WPF reuse a rendered image of the brush instead of
                    // redrawing the label visual.
                    RenderOptions.SetCachingHint(vbLabel, CachingHint.Cache);

                    DiffuseMaterial mat = new DiffuseMaterial(vbLabel);
                    GeometryModel3D floorLabelGeom = new GeometryModel3D(floorLabel, mat);
                    // Giving the back the same material keeps the label readable when the camera
                    // looks at it from behind.
                    floorLabelGeom.BackMaterial = mat;

                    Model3DGroup floorGroup = new Model3DGroup();
                    floorGroup.Children.Add(floor);
                    floorGroup.Children.Add(floorLabelGeom);

                    // the legend for all other floors does not have floor height label
                    // (floor heights are shown between floors, not in the area between them, in plan mode)
                    if (floorHeight != 0)
                    {
                        // The height is rounded to two decimals, so 2.756 is shown as "2.76 m".
                        // This label has no back material.
                        VisualBrush vbHeight = new VisualBrush(new DistanceArrow(string.Format("{0} m", Math.Round(floorHeight, 2))));
                        RenderOptions.SetCachingHint(vbHeight, CachingHint.Cache);

                        DiffuseMaterial mat2 = new DiffuseMaterial(vbHeight);
                        GeometryModel3D heightLabelGeom = new GeometryModel3D(heightLabel, mat2);
                        floorGroup.Children.Add(heightLabelGeom);
                    }

                    Content = floorGroup;
                }
            }
        }

        private GeometryModel3D CreateFloorPlane(double areaWidth, double areaHeight)
        {
            // Builds a quad at y = 0 spanning areaWidth along X and areaHeight along Z, split into
            // the triangles 0-1-2 and 0-2-3. Their winding decides which side gets Floor and which
            // gets FloorBack.
            GeometryModel3D floor = new GeometryModel3D(
                new MeshGeometry3D
                {
                    Positions = { new Point3D(0, 0, 0), new Point3D(0, 0, areaHeight),
                         new Point3D(areaWidth, 0, areaHeight), new Point3D(areaWidth, 0, 0) },
                    TriangleIndices = { 0, 1, 2, 0, 2, 3 },
                }, MaterialManager.Floor);

            floor.BackMaterial = MaterialManager.FloorBack;
            return floor;
        }
    }

    /// <summary>
    /// Produces IndoorUnitModels e.g. Four Way Cassette with Fan 
    /// </summary>
    internal class PlotElement3DIndoorUnit : PlotElement3D
    {
        public PlotElement3DIndoorUnit(PlotElementIndoorUnit pe) : base(pe)
        {
            IndoorUnitTypes ut = pe.UnitProperties.UnitType;

            // Undetermined units get a plain generated box. Every other type looks up a template
            // whose key is "mgIndoorUnit_" followed by the enum value's name, and the element
            // stays empty if that key is missing.
            if(ut == IndoorUnitTypes.Undetermined)
            {
                drawBox();
                return;
            }

            AddTemplate("mgIndoorUnit_" + ut);
        }

        private void drawBox()
        {
            Model3DGroup mg = new Model3DGroup();

            // Sizes are given in meters, scaled by the plan's PixelPerMeter and then passed
            // through Plan3D.TranslateValue; for example, a 0.5 m width at 100 pixels per meter
            // passes 50 into the translation.
            double width = Plan3D.TranslateValue(PlanManager.Instance.PixelPerMeter * 0.5);
            double height = Plan3D.TranslateValue(PlanManager.Instance.PixelPerMeter * 0.2);
            double depth = Plan3D.TranslateValue(PlanManager.Instance.PixelPerMeter * 0.4);

            // The corner sits at minus half of each size, so the box is centred on the element's
            // origin.
            mg.Children.Add(new GeometryModel3D(Preview3D.CreateBoxWithSides(new Point3D(-width / 2, -height / 2, -depth / 2), width, height, depth), MaterialManager.GrayMetal));

            Content = mg;
        }
    }

    /// <summary>
    /// Drawn the same way as the connector above, from port stubs and a widened plate around the
    /// port positions.
    /// </summary>
    internal class PlotElement3DMultiTPiece : PlotElement3D
    {
        public PlotElement3DMultiTPiece(PlotElementMultiTPiece peMTP) : base(peMTP)
        {
            DrawMTP();
        }

        private void DrawMTP()
        {
            if (PlotElement2D as PlotElementMultiTPiece is PlotElementMultiTPiece mtp)
            {
                const double portLength = 4.0;
                const double height = 7.0;    // height in mm

                List<Point> ptsPlane = new List<Point>();
                Model3DGroup mg = new Model3DGroup();
                Point min = new Point(double.PositiveInfinity, double.PositiveInfinity);
                Point max = new Point(double.NegativeInfinity, double.NegativeInfinity);

                foreach (ConnectionPort port in mtp.Ports)
                {
                    Point start = port.Position;
                    // create the port
                    Vector dir = TransformHelper.GetVectorFromDirection(port.Direction) * portLength;
                    CreatePort(mg, start.X, start.Y, start.X + dir.X, start.Y + dir.Y);

                    // calculate min and max point of content
                    if (start.X < min.X)
                    {
                        min.X = start.X;
                    }

                    if (start.Y < min.Y)
                    {
                        min.Y = start.Y;
                    }

                    if (start.X > max.X)
                    {
                        max.X = start.X;
                    }

                    if (start.Y > max.Y)
                    {
                        max.Y = start.Y;
                    }
                }

                ptsPlane = new List<Point>();
                Rect rect = new Rect(min, max);
                rect.Inflate(3, 3);
                ptsPlane.Add(rect.BottomLeft);
                ptsPlane.Add(rect.BottomRight);
                ptsPlane.Add(rect.TopRight);
                ptsPlane.Add(rect.TopLeft);

                // Only the material differs from the connector's plate; the 3-unit margin and the
                // 7 mm height are the same.
                mg.Children.Add(new GeometryModel3D(Preview3D.ExtrudeWithSides(ptsPlane, -(height / 2), height), MaterialManager.BlueMetal));

                Content = mg;
            }
        }
    }

    internal class PlotElement3DOutdoorUnit : PlotElement3D
    {
        public PlotElement3DOutdoorUnit(PlotElementOutdoorUnit pe) : base(pe)
        {
            if (pe != null)
            {
                OutdoorUnitData oud = pe.UnitProperties;
                if (oud != null)
                {
                    // Only the S, Y and R2 series get geometry. For any other series, or when
                    // there is no unit data, the element stays empty.
                    var series = oud.Series;

                    // S-Series: only Xmodel presumed in prop S-Series even for buliding/condominum legend stuff
                    if (series == OutdoorUnitSeries.S)
                    {
                        AddTemplate("mgOutdoorUnit_S");
                    }

                    // Y-Series and R2 series
                    else if (series == OutdoorUnitSeries.Y || series == OutdoorUnitSeries.R2)
                    {
                        // prop Y-Series is used for legend stuff, the real 
                        // model name is the prefix of modelnames beginning with 'P'
                        // P, PQ, PQHY Legend images

                        if (oud.ModelName.StartsWith("PQ"))
                        {
                            // A model name starting with "PQ" selects the PQHY mesh, and any other
                            // Y or R2 name selects the Y mesh. A unit with no base units still
                            // draws one copy.
                            AddMultiUnitTemplate("mgOutdoorUnit_PQHY", oud.BaseUnits.Count == 0 ? 1 : oud.BaseUnits.Count);
                        }
                        else
                        {
                            // is a Y-series
                            AddMultiUnitTemplate("mgOutdoorUnit_Y", oud.BaseUnits.Count == 0 ? 1 : oud.BaseUnits.Count);
                        }
                    }
                }
            }
        }

        private void AddMultiUnitTemplate(string keyMesh, int numUnits)
        {
            if (Meshes != null)
            {
                ModelVisual3D mv = new ModelVisual3D();
                // Every copy shares the same Model3DGroup as its content and differs only in its
                // translation. If the key does not hold a Model3DGroup, an empty visual is still
                // added.
                if (Meshes[keyMesh] as Model3DGroup is Model3DGroup unit)
                {
                    /**
                     * Multiple OU stacked onto multi Unit will be rendered
                     */
                    Rect3D singleBounds = unit.Bounds;
                    // Copy i is moved by i widths plus half a width, so with SizeX 10 three copies
                    // move by 5, 15 and 25; for a unit centred on its origin (bounds X = -5), they
                    // cover 0 to 30.
                    for (int i = 0; i < numUnits; i++)
                    {
                        ModelVisual3D mvChild = new ModelVisual3D();
                        mvChild.Content = unit;
                        //i=0 translate x = 0; i = 1 translate x = 1. size x of unit; asf.
                        mvChild.Transform = new TranslateTransform3D((i * singleBounds.SizeX) + (singleBounds.SizeX / 2), 0, 0);
                        mv.Children.Add(mvChild);
                    }
                }

                Rect3D bounds = VisualTreeHelper.GetDescendantBounds(mv);

                // moves the origin so that the front middle point is 0/0/0
                mv.Transform = new TranslateTransform3D(-(bounds.SizeX / 2), 0, 0);

                Children.Add(mv);
            }
        }
    }

    internal class PlotElement3DTPiece : PlotElement3D
    {
        /// <summary>
        /// Port positions after the overlap adjustment and Plan3D.TranslateCoordinates. DrawTPiece
        /// uses their X and Y as the 3D X and Z.
        /// </summary>
        private Point _portIn;
        private Point _portOut1;
        private Point _portOut2;

        /// <summary>
        /// The midpoint of the two outlets, where the inlet pipe meets the outlet pipe.
        /// </summary>
        private Point CenterOnPlane { get { return new Point((_portOut1.X + _portOut2.X) / 2, (_portOut1.Y + _portOut2.Y) / 2); } }

        public PlotElement3DTPiece(PlotElementTPiece pe) : base(pe)
        {
            if (pe != null)
            {
                Point portIn = pe.PortIn.Position;
                Point portOut1 = pe.PortOut1.Position;
                Point portOut2 = pe.PortOut2.Position;

                // For visualisation after the tPiece was added the ports may be overlaid. The best
                // way would be to add the tPiece rotated. In this case we just rotate relative to the base axis
                if ((portOut1 - portOut2).Length < 0.1)
                {
                    // When the outlets lie within 0.1 of each other, a fixed layout is built
                    // instead: the inlet 5 units lower in plan Y, and the outlets 5 units to
                    // either side.
                    portIn = new Point(portOut1.X, portOut1.Y - 5);
                    portOut1.X -= 5;
                    portOut2.X += 5;

                    Matrix m = new Matrix();
                    // That layout is then turned by the element's RotationAngle, in degrees as
                    // Matrix.RotateAt expects, about the point (portOut1.X, portIn.Y) taken after
                    // the shifts.
                    m.RotateAt(pe.RotationAngle, portOut1.X, portIn.Y);
                    portIn = m.Transform(portIn);
                    portOut1 = m.Transform(portOut1);
                    portOut2 = m.Transform(portOut2);
                }

                _portIn = Plan3D.TranslateCoordinates(portIn);
                _portOut1 = Plan3D.TranslateCoordinates(portOut1);
                _portOut2 = Plan3D.TranslateCoordinates(portOut2);

                DrawTPiece();
            }
        }

        private void DrawTPiece()
        {
            Point center = CenterOnPlane;
            const double portLength = 4.0;

            // horizontal pipe
            Model3DGroup mg = Plan3D.CreatePipes(new List<Point3D>
            {
                new Point3D(_portOut1.X, 0, _portOut1.Y),
                new Point3D(_portOut2.X, 0, _portOut2.Y),
            });

            // vertical pipe
            Plan3D.CreatePipes(new List<Point3D>
            {
                new Point3D(_portIn.X, 0, _portIn.Y),
                new Point3D(center.X, 0, center.Y),
            }, mg);

            // For now add the orientation of the two connection ports
            Vector dir = (center - _portOut1);
            // Normalize needs the outlets to be apart; the constructor's adjustment separates
            // outlets that coincide before this runs.
            dir.Normalize();
            Point port1Start = center - dir * portLength;
            // The port on the outlet axis runs 4 units to each side of the centre, 8 units in
            // total.
            Point port1End = center + dir * portLength;

            CreatePort(mg, port1Start.X, port1Start.Y, port1End.X, port1End.Y);

            dir = (center - _portIn);
            dir.Normalize();
            Point port2Start = center - dir * portLength;

            // The port on the inlet side starts at the centre and runs 4 units back toward the
            // inlet.
            CreatePort(mg, center.X, center.Y, port2Start.X, port2Start.Y);

            // Both pipe calls fill the same group, so Content holds the pipes and the two ports
            // together.
            Content = mg;
        }
    }
}
