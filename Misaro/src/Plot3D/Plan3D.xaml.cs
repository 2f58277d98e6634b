/*
 * Builds and shows a WPF 3D model of the whole multi-floor plan. For each floor it creates 3D
 * elements for units, fittings, T-pieces and external connectors, draws pipes as cylinders along
 * the 2D connector paths, and adds a floor slab, stacking floors by summing their distances to the
 * floor below. BuildScene clears and refills the Elements and Floors containers; Elements3D
 * mirrors everything added through AddElement3D and is what GetElement3DByElement2D searches, so
 * pipes only attach to elements placed earlier in the same build. Vertical pipes between floors
 * are drawn after all floors exist and record each duct's vertical extent, which the final duct
 * pass reads. The rest of the window handles viewing: slider and wheel zoom, mouse pan and rotate,
 * preset views, and printing a clone of the viewport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using BelmeVan.Printing;
using BelmeVan.Forms;
using Misaro.Core;
using Misaro.Data;
using Misaro.Plot;
using Misaro.Utils;
using Misaro.Controls;
using Misaro.Input;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;
using Rect = System.Windows.Rect;

namespace Misaro.Plot3D
{
  public partial class Plan3D : Window
  {
    #region Fields

    private readonly bool _forPrinting;

    public const bool CREATE_PIPES = true;

    /// <summary>
    /// Radius of every pipe cylinder made by CreatePipes; the constructor also hands it to
    /// PlotElement3D.PipeRadius.
    /// </summary>
    private const double pipeRadius = 0.7;
    /// <summary>
    /// Height added above an element's base so pipe ports sit above it: given to units as
    /// LocalPortOffsetY and added to the OffsetY of multi T-pieces and T-pieces.
    /// </summary>
    public const double VerticalPipeOffset = 1.3;

    // Camera default values
    private const double zoomInPCamera = 600;
    /// <summary>
    /// Perspective limits are the allowed range of the world's Z translation; orthographic limits
    /// are the camera width range. Tick frequencies follow from them: round(|600 - (-2000)| / 10) =
    /// 260 for perspective and round(|10 - 120| / 10) = 11 for orthographic. zoomInOCamera is also
    /// the gap between floors placed beside each other.
    /// </summary>
    private const double zoomOutPCamera = -2000;
    private const double zoomInOCamera = 10;
    private const double zoomOutOCamera = 120;

    /// <summary>
    /// The ratio of meter pro import unit of the 3d model mesh factory.
    /// </summary>
    public static double MeterPerImportUnit3D { get { return Properties.Settings.Default.MeterPerImportUnit3D; } }

    /// <summary>
    /// The scale factor of the mesh geometry from the import units into the scene 3d coordinate system.
    /// </summary>
    public double MeshScale { get; private set; }

    /// <summary>
    /// Cursor position on last MouseDown event 
    /// </summary>
    Point _lastMousePos;
    /// <summary>
    /// Passed to every external connector 3D element; the check box sets it and rebuilds the scene.
    /// </summary>
    bool _showEC;

    /// <summary>
    /// Decides whether floors without level distance are moved along X (Aside) or along negative Z.
    /// </summary>
    private FloorAlignments3D _floorAlignment;

    private List<PlotElement3D> _elements3D;

    public List<PlotElement3D> Elements3D
    {
      // Created lazily on first access, so the list is never null.
      get { return _elements3D ?? (_elements3D = new List<PlotElement3D>()); }
    }

    #endregion Fields

    /// <summary>
    /// Per-duct absolute bottom and top in meters, merged over all vertical pipes through the duct;
    /// cleared at the start of each build and read when the ducts are extruded.
    /// </summary>
    Dictionary<DuctData, double> _ductBottomValues = new Dictionary<DuctData, double>();
    Dictionary<DuctData, double> _ductTopValues = new Dictionary<DuctData, double>();

    
    #region Methods

    /// <summary>
    /// The mesh scale and the static mesh resources and pipe radius are set before BuildScene so
    /// they are in place when the scene's elements are created.
    /// </summary>
    public Plan3D(bool forPrinting)
    {
      _forPrinting = forPrinting;

      InitializeComponent();

      // For example 50 pixels per meter and 0.01 meters per import unit give a mesh scale of 0.5.
      MeshScale = PlanManager.Instance.PixelPerMeter * MeterPerImportUnit3D;


      // These are static, so they are shared by every PlotElement3D; opening another window of
      // this type replaces them with that window's resources.
      PlotElement3D.Meshes = Resources;
      PlotElement3D.PipeRadius = pipeRadius;

      BuildScene();

      // A window built for printing gets no slider binding, rotation control handler or
      // performance warning.
      if (!forPrinting)
      {
        // Bind the slider
        BindSliderToWorld();

        rcSceneRotation.ValueUpdated += rcSceneRotation_ValueUpdated;

        // The rendering tier sits in the high word of RenderCapability.Tier; tier 0 means no
        // hardware acceleration.
        if ((RenderCapability.Tier >> 16) == 0)
        {
          MsgBox.ShowWarning(Properties.Resources.Warning_Low3DPerformance, Properties.Resources.Translation_Note);
        }
      }

      // adjust camera translation after loading
      Loaded += Plan3D_Loaded;
    }

    private void Plan3D_Loaded(object sender, RoutedEventArgs e)
    {
      // Unsubscribes itself so the adjustment runs only on the first load, when the viewport's
      // actual size is known.
      Loaded -= Plan3D_Loaded;

      Rect bounds = VisualTreeHelper.GetDescendantBounds(viewportMain);

      const double maxVisible = 0.22;

      // Ratio of the scene's width to the viewport's width, scaled by maxVisible; the same is done
      // for height, and the smaller ratio is used. For example width 2000 in a 1000-wide viewport
      // gives 0.44, height 1000 in an 800-high viewport gives 0.275, so 0.275 is used.
      double zMinOffset = maxVisible * bounds.Width / viewportMain.ActualWidth;

      double yMinOffset = maxVisible * bounds.Height / viewportMain.ActualHeight;

      var zMinValue = Math.Min(zMinOffset, yMinOffset);

      var pcamera = viewportMain.Camera as ProjectionCamera;

      if (pcamera != null)
      {
        var cameraZ = pcamera.Position.Z;
        // Moves the world along Z by the difference between that ratio and the camera's Z, then
        // sets X to 40 percent of the new Z offset.
        TfmTranslateWorld.OffsetZ = TfmTranslateWorld.OffsetZ - (zMinValue - cameraZ);
        TfmTranslateWorld.OffsetX = (TfmTranslateWorld.OffsetZ * 0.4);
      }
    }

    public static Model3DGroup CreatePipes(List<Point3D> points)
    {
      var objGroup = new Model3DGroup();
      CreatePipes(points, objGroup);
      return objGroup;
    }

    /// <summary>
    /// Adds one cylinder per consecutive pair of points, so n points give n-1 segments and a list
    /// with fewer than two points adds nothing. Every segment uses the blue pipe material.
    /// </summary>
    public static void CreatePipes(List<Point3D> points, Model3DGroup mg)
    {      
      for (int i = 1; i < points.Count; ++i)
      {
        Point3D pt1 = points[i - 1];
        Point3D pt2 = points[i];


        var mesh = Preview3D.CreateCylinder(pipeRadius, pt1, pt2, 10);
        mg.Children.Add(new GeometryModel3D(mesh, MaterialManager.PipeBlue));
      }
    }

    /// <summary>
    /// Extrudes the duct polygon upward from 0 by depth, used when no vertical pipe recorded an
    /// extent for the duct.
    /// </summary>
    private Model3DGroup CreateDuctModel3D(DuctData duct, double depth)
    {
      return new Model3DGroup()
      {
        Children =
        {
          new GeometryModel3D(Preview3D.ExtrudeWithSides(duct.Vertices, 0, depth), MaterialManager.Duct)
        }
      };
    }

    /// <summary>
    /// Extrudes the duct polygon from bottom to top; both values are scene units, so the height is
    /// top minus bottom.
    /// </summary>
    private Model3DGroup CreateDuctModel3D(DuctData duct, double bottom, double top)
    {
      return new Model3DGroup()
      {
        Children =
        {
          new GeometryModel3D(Preview3D.ExtrudeWithSides(duct.Vertices, bottom, top-bottom), MaterialManager.Duct)
        }
      };
    }

    /// <summary>
    /// Binds the slider to the offset of the world.
    /// </summary>
    private void BindSliderToWorld()
    {
      // Slider.Value binds two-way by default, so dragging the slider moves the world along Z, and
      // the final Value = 0 also resets that offset to 0.
      Binding binding = new Binding { Source = TfmTranslateWorld, Path = new PropertyPath("OffsetZ") };
      slider1.SetBinding(RangeBase.ValueProperty, binding);

      slider1.Maximum = zoomInPCamera;
      slider1.Minimum = zoomOutPCamera;
      slider1.IsDirectionReversed = false;
      slider1.TickFrequency = Math.Round(Math.Abs(zoomInPCamera - zoomOutPCamera) / zoomInOCamera);
      slider1.Value = 0;


    }

    /// <summary>
    /// Binds the slider to the width of the orthographic camera.
    /// </summary>
    private void BindSliderToCamera()
    {
      // The binding targets this camera instance, so it must be redone whenever a new orthographic
      // camera is set, as ResetView does.
      var camera = viewportMain.Camera as OrthographicCamera;

      if (camera != null)
      {
        Binding binding = new Binding();
        binding.Source = camera;
        binding.Path = new PropertyPath("Width");
        slider1.SetBinding(RangeBase.ValueProperty, binding);

        slider1.Maximum = zoomOutOCamera;
        slider1.Minimum = zoomInOCamera;
        // Reversed so that moving the slider to the right lowers the width and zooms in; Value =
        // 50 sets the camera width to 50 through the binding.
        slider1.IsDirectionReversed = true;
        slider1.TickFrequency = Math.Round(Math.Abs(zoomInOCamera - zoomOutOCamera) / zoomInOCamera);
        slider1.Value = 50;

      }
    }

    /// <summary>
    /// Adds the 3D element and places it: uniform mesh scale, 2D X to 3D X and 2D Y to 3D Z, plus
    /// the floor's side offset. Does nothing for a null element. OffsetY is left as set by the
    /// caller.
    /// </summary>
    private void InitElement3D(PlotElement3D pe3D, PlotElement pe, double currOffsetX, double currOffsetZ)
    {
      if (pe3D != null)
      {
        AddElement3D(pe3D);

        Point pos = TranslateCoordinates(pe.GetActualPosititon());

        // Model mesh scale ratio between image and import unit
        pe3D.ScaleX = MeshScale;
        pe3D.ScaleY = MeshScale;
        pe3D.ScaleZ = MeshScale;

        // Translate from mesh coordinate system origin into bounds center
        Rect3D bounds = pe3D.GetBounds();
        // The bounds are multiplied by MeshScale here, so they are taken in mesh units. For
        // example position (100, 200), bounds 40 by 20 and scale 0.5 give OffsetX 110 and OffsetZ
        // 205 before the floor offsets.
        if (!bounds.IsEmpty)
        {
          pe3D.OffsetX = pos.X + (bounds.SizeX / 2 * MeshScale) + currOffsetX;
          pe3D.OffsetZ = pos.Y + (bounds.SizeZ / 2 * MeshScale) + currOffsetZ;
        }
        else
        {
          pe3D.OffsetX = pos.X + currOffsetX;
          pe3D.OffsetZ = pos.Y + currOffsetZ;
        }

        // Apply rotation offset
        if (Math.Abs(pe.RotationAngle) > 0.01)
        {               
          // Rotation about the vertical Y axis with the 2D angle negated; angles within 0.01 of
          // zero leave the element unrotated.
          Rotation3D rotation =     new AxisAngleRotation3D(new Vector3D(0, 1, 0), -pe.RotationAngle);
          pe3D.Rotation = rotation;
        }
      }
    }

    /// <summary>
    /// Rebuilds everything from the current plan. It is called from the constructor, the refresh
    /// button, F5 and the connector check box, and it clears all old state first, so repeated calls
    /// do not duplicate elements.
    /// </summary>
    private void BuildScene()
    {
      Elements3D.Clear();

      // Delete scene
      if (Elements.Children.Count > 0)
      {
        while (Elements.Children.Count > 0)
        {
          Elements.Children.RemoveAt(0);
        }
      }

      while (Floors.Children.Count > 0)
      {
        Floors.Children.RemoveAt(0);
      }

      // Each floor's tab is selected in turn and the floor and tab control are measured and
      // arranged at the floor's full drawing size before its elements are read. The original
      // selection is restored at the end.
      TabControl control = WindowMain.Instance.tabFloors;
      PlanManager pm = PlanManager.Instance;

      // Running vertical base of the current floor in scene units, summed over all floors
      // processed so far.
      double offsetY = 0;
      // Number of consecutive floors, not counting the first, whose distance to the lower floor is
      // below 0.01. It picks how far such a floor is moved sideways instead of upward.
      uint floorsWithoutLevelDistanceCount = 0;

      // Remember current selection
      int selIndex = control.SelectedIndex;

      // Only tested for null below, as a sign that any duct exists.
      DuctData firstDuct = (DuctData.Ducts.Count > 0) ? DuctData.Ducts[0] : null;

      _ductBottomValues.Clear();
      _ductTopValues.Clear();

      int j = 0;
      foreach (Floor floor in pm.Floors)
      {
        control.SelectedIndex = j++;

        floor.UpdateLayout();

        floor.Measure(new Size(floor.DrawingAreaWidth, floor.DrawingAreaHeight));
        floor.Arrange(new Rect(0, 0, floor.DrawingAreaWidth, floor.DrawingAreaHeight));

        floor.UpdateLayout();


        control.UpdateLayout();
        control.Measure(new Size(floor.DrawingAreaWidth, floor.DrawingAreaHeight));
        control.Arrange(new Rect(0, 0, floor.DrawingAreaWidth, floor.DrawingAreaHeight));

        control.UpdateLayout();

        // Sum up vertical floor-offset
        offsetY += TranslateVerticalSpacing(floor.DistanceToLowerFloor);

        // For example floors A (first), B (distance 0), C (distance 0), D (3 m) give counts 0, 1,
        // 2, 0. B and C keep A's height and are moved by one and two floor widths or depths plus a
        // gap of 10, while D is stacked 3 m higher.
        if (Math.Abs(floor.DistanceToLowerFloor) < 0.01 && !pm.IsFirstFloor(floor))
          ++floorsWithoutLevelDistanceCount;
        else
          floorsWithoutLevelDistanceCount = 0;

        double currOffsetX = 0;
        double currOffsetZ = 0;

        if (floorsWithoutLevelDistanceCount != 0)
        {
          if (_floorAlignment == FloorAlignments3D.Aside)
            currOffsetX = floorsWithoutLevelDistanceCount * (Properties.Settings.Default.Floor3DWidth +zoomInOCamera);
          else
            currOffsetZ -= floorsWithoutLevelDistanceCount * (Properties.Settings.Default.Floor3DDepth +zoomInOCamera);
        }

        // One variable is reused by all element loops; each loop assigns it before use.
        PlotElement3D pe3D = null;

        // Place IEDs within the scene
        foreach (PlotElement pe in floor.PlotElementsAll.Where(p => p is PlotElementIndoorUnit || p is PlotElementOutdoorUnit))
        {
          var pied = pe as PlotElementIndoorUnit;
          if (pied != null)
          {
            // A NaN installation height puts the unit on the floor base; otherwise
            // TranslateVerticalPosition adds its height, counted down from the floor top when it
            // is negative.
            pe3D = new PlotElement3DIndoorUnit(pied)
            {
              OffsetY = (double.IsNaN(pied.InstallationHeight) ? offsetY : offsetY + TranslateVerticalPosition(pied.InstallationHeight, floor.FloorHeight)),
              LocalPortOffsetY = VerticalPipeOffset
            };
          }
          else
          {
            var peou = pe as PlotElementOutdoorUnit;
            if (peou != null)
            {
              pe3D = new PlotElement3DOutdoorUnit(peou)
              {
                OffsetY = (double.IsNaN(peou.InstallationHeight) ? offsetY : offsetY + TranslateVerticalPosition(peou.InstallationHeight, floor.FloorHeight)),
                LocalPortOffsetY = VerticalPipeOffset
              };
            }
          }

          InitElement3D(pe3D, pe, currOffsetX, currOffsetZ);
        }

        // Place pipe fittings as first children, such that they interleave pipes if they are coinciident
        foreach (PlotElement pe in floor.PlotElementsAll.Where(p => p is PlotElementMultiTPiece || p is PlotElementBC || p is PlotElementBranchBox))
        {
          var pemtp = pe as PlotElementMultiTPiece;
          if (pemtp != null)
          {
            // The TPiece do not have a dimension, so the elements height is unused. We use this information to display the pipe to the specified height. If there are no information about the TPiece height, the pipe will be see-through.
            pe3D = new PlotElement3DMultiTPiece(pemtp);
            // Unlike BC and branch boxes, the multi T-piece is raised by VerticalPipeOffset so it
            // lines up with the pipe ports of the units.
            pe3D.OffsetY = (double.IsNaN(pemtp.InstallationHeight) ? offsetY + VerticalPipeOffset : offsetY + TranslateVerticalPosition(pemtp.InstallationHeight, floor.FloorHeight) + VerticalPipeOffset);
          }
          else
          {
            var pebc = pe as PlotElementBC;
            if (pebc != null)
            {
              pe3D = new PlotElement3DBC(pebc)
              {
                OffsetY = (double.IsNaN(pebc.InstallationHeight) ? offsetY : offsetY + TranslateVerticalPosition(pebc.InstallationHeight, floor.FloorHeight))
              };
            }
            else
            {
              var pebb = pe as PlotElementBranchBox;
              if (pebb != null)
              {
                pe3D = new PlotElement3DBranchBox(pebb)
                {
                  OffsetY = double.IsNaN(pebb.InstallationHeight) ? offsetY : offsetY + TranslateVerticalPosition(pebb.InstallationHeight, floor.FloorHeight)
                };
              }
            }
          }

          AddElement3D(pe3D);
        }

        // A T-piece takes its height from the highest known installation height among the elements
        // on its ports. With none known, its OffsetY is not set. For example remote heights 2.5
        // and 0.8 give offsetY + 2.5 m in pixels + 1.3.
        foreach (PlotElementTPiece cbe in floor.PlotElementsAll.Where(p => p is PlotElementTPiece))
        {
          pe3D = new PlotElement3DTPiece(cbe);

          double maxInstallationHeightFromFloorBottom = double.NaN;

          // Determine the highest installation height of the ports
          foreach (ConnectionPort port in cbe.Ports)
          {
            PlotElement peRemote = port.RemoteElement;

            if (peRemote != null)
            {
              double instHeightFromFloorBottom;
              if (!double.IsNaN(instHeightFromFloorBottom = peRemote.InstallationHeightFromFloorBottom))
              {
                // The first valid height starts the maximum at 0, so negative heights are raised
                // to 0.
                if (double.IsNaN(maxInstallationHeightFromFloorBottom))
                  maxInstallationHeightFromFloorBottom = 0;
                
                maxInstallationHeightFromFloorBottom = Math.Max(instHeightFromFloorBottom, maxInstallationHeightFromFloorBottom);
              }
            }
          }

          if (!double.IsNaN(maxInstallationHeightFromFloorBottom))
            pe3D.OffsetY = offsetY + TranslateVerticalPosition(maxInstallationHeightFromFloorBottom,  floor.FloorHeight) + VerticalPipeOffset;

          AddElement3D(pe3D);
        }

        // Place ECs within the scene
        foreach (PlotElement pe in floor.PlotElementsAll.Where(p => p is PlotElementExternalConnector || p is PlotElementExternalSubConnector))
        {
          PlotElement peRemote = null;

          // An external connector copies the height of its remote element if that element already
          // has a 3D element with IsSetY. Only elements placed earlier in this build can be found,
          // such as the units above.
          if (pe is PlotElementExternalConnector)
          {
            pe3D = new PlotElement3DExternalConnector((PlotElementExternalConnector) pe, _showEC);
            peRemote = ((PlotElementExternalConnector)pe).PortOut.RemoteElement;
          }
          else
          {
            var pesc = pe as PlotElementExternalSubConnector;
            if (pesc != null)
            {
              pe3D = new PlotElement3DExternalConnector(pesc, _showEC);
              peRemote = pesc.PortOut.RemoteElement;
            }
          }          

          if (pe3D != null)
          {
            if(peRemote != null)
            {
              var pe3DRemote = GetElement3DByElement2D(peRemote);

              if(pe3DRemote != null && pe3DRemote.IsSetY)
              {
                pe3D.OffsetY = pe3DRemote.OffsetY;
              }
            }
            
            InitElement3D(pe3D, pe, currOffsetX, currOffsetZ);
          }
        }

        // Runs after this floor's elements are placed and before its pipes, because the pipe ends
        // use GlobalPortOffsetY. It works on all elements built so far, including earlier floors.
        AutoAlignVerticalElements();

        // Create the connection pipes
        var drawnHConnectors = new List<PlotConnector>();
        // Pipes are drawn per floor; the list of drawn connectors stops a connector that appears
        // twice in the floor's list from being drawn twice.
        foreach (PlotConnector c in floor.PlotConnectors)
        {
          if (!drawnHConnectors.Contains(c))
          {
            PlotElement peStart = c.StartPort.ParentElement;
            PlotElement peTarget = c.TargetPort.ParentElement;

            if (peStart != null && peTarget != null)
            {
              var peFrom = GetElement3DByElement2D(peStart);
              var peTo = GetElement3DByElement2D(peTarget);

              if (peFrom != null && peTo != null && c != null && c.PathVertices != null && c.PathVertices.Count >= 2)
              {
                // runAbove is true, so the pipe rises to the higher of the two port heights at its
                // first bend and drops at the end.
                List<Point3D> resultPoints = TranslateVertices(c.PathVertices, peFrom.GlobalPortOffsetY, peTo.GlobalPortOffsetY, true, currOffsetX);

                ModelVisual3D mv3D = new ModelVisual3D();
                mv3D.Content = CreatePipes(resultPoints);

              
                
                if(resultPoints.Count >= 2)
                {
                  // Units and external connectors are moved sideways so their centers sit on the
                  // pipe's first and last points; their height is left unchanged.
                  CenterElementToPoint3D(peFrom, resultPoints[0], true);
                  CenterElementToPoint3D(peTo, resultPoints[resultPoints.Count - 1], true);
                }
                
                Elements.Children.Add(mv3D);

                // Check whether a single duct contains the connector points. Then drawn a pipe to the nearest port of the connector

                // Add duct
                if (firstDuct != null)
                {
                  PlotElement peDuctConn = null;
                  Point previousVertix = new Point(double.NaN, double.NaN);
                  double localConnectorY = 0;
                  if (peStart is PlotElementExternalConnector || peStart is PlotElementExternalSubConnector)
                  {
                    peDuctConn = peStart;

                    if(c.PathVertices.Count > 1)
                      previousVertix = c.PathVertices[1];

                    localConnectorY = peTo.GlobalPortOffsetY;
                  }
                  else if (peTarget is PlotElementExternalConnector || peTarget is PlotElementExternalSubConnector)
                  {
                    peDuctConn = peTarget;

                    if (c.PathVertices.Count > 1)
                      previousVertix = c.PathVertices[c.PathVertices.Count - 2];

                    localConnectorY = peFrom.GlobalPortOffsetY;
                  }

                  if (peDuctConn != null)
                  {
                    DuctData duct = pm.GetDuctByPlotElement(peDuctConn);

                    if (duct != null)
                    {
                      Elements.Children.Add(
                      CreatePipeFromElementToPoint(peDuctConn, GeometryHelper.GetPolygonCenterOfMass(duct.Vertices),
                        previousVertix, localConnectorY, currOffsetX));
                    }
                  }
                }
              }
            }
          }

          drawnHConnectors.Add(c);
        }
        
        // The floor slab is added to Floors and not through AddElement3D, so it is never found by
        // element lookups. Its horizontal offsets are set only when nonzero.
        var floor3D = new PlotElement3DFloor(null, floor.FloorName, TranslateValue(floor.DrawingAreaWidth),
          TranslateValue(floor.DrawingAreaHeight), floor.FloorHeight);


        Floors.Children.Add(floor3D);

        floor3D.OffsetY = offsetY;

        if (currOffsetX != 0)
          floor3D.OffsetX = currOffsetX;

        if(currOffsetZ != 0)
          floor3D.OffsetZ = currOffsetZ;
      }

      // Draw vertical connections between connectors
      foreach (PlotElement3D pe3d in Elements3D)
      {
        var c = pe3d.PlotElement2D as PlotElementExternalSubConnector;
        if(c !=null && c.IsStartElement)
        {
          var remoteSubConnector = c.RemoteSubConnector;

          if (remoteSubConnector != null)
            DrawVerticalPipe(c, remoteSubConnector, null);
        }

        var co = pe3d.PlotElement2D as PlotElementExternalConnector;
        if(co!=null && co.ConnectionBehavior == ConnectionType.ToDescendants)
        {
          List<PlotElementExternalConnector> connectors = co.GetBranchLoad().PlotElements.OfType<PlotElementExternalConnector>().ToList();

          var descendants = new List<PlotElement>();
          
          if (connectors.Any())
          {
            int minFloorIndex = -1, maxFloorIndex = -1;
            PlotElement peMin = null, peMax = null; 
            foreach (var connector in connectors)
            {
              // Collection stops at the first other connector that is itself ToDescendants;
              // connectors after it in the branch list are left out. The connector itself counts.
              if (connector != co && connector.ConnectionBehavior == ConnectionType.ToDescendants)
                break;

              if (GetElement3DByElement2D(connector) != null)
              {
                // Only connectors that have a 3D element count. If none do, peMin and peMax stay
                // null and DrawVerticalPipe draws nothing.
                int fi = pm.Floors.IndexOf(connector.ParentFloor);
                if (minFloorIndex == -1 || fi < minFloorIndex)
                {
                  peMin = connector;
                  minFloorIndex = fi;
                }

                if (maxFloorIndex == -1 || fi > maxFloorIndex)
                {
                  peMax = connector;
                  maxFloorIndex = fi;
                }

                descendants.Add(connector);                
              }              
            }

            DrawVerticalPipe(peMin, peMax, descendants);
          }
        }
      }

      // Add the trenched ducts
      foreach (var tduct in DuctData.Ducts)
      {
        ModelVisual3D mv3D = new ModelVisual3D();

        // Ducts crossed by a vertical pipe span the recorded bottom and top, converted from meters
        // to pixels. Any other duct is extruded from 0 to the building's full height, the summed
        // floor offset plus the last floor's height.
        if (_ductBottomValues.ContainsKey(tduct) && _ductTopValues.ContainsKey(tduct))
        {
          mv3D.Content = CreateDuctModel3D(tduct, TranslateVerticalSpacing(_ductBottomValues[tduct]), TranslateVerticalSpacing(_ductTopValues[tduct]));
        }
        else
        {
          mv3D.Content = CreateDuctModel3D(tduct, offsetY + TranslateVerticalSpacing(pm.Floors.Last().FloorHeight));
        }

        Elements.Children.Add(mv3D);
      }           

      // restore selection
      control.SelectedIndex = selIndex;
      // Moves the world down by half the building's total height so the stack sits vertically
      // around the origin.
      TfmTranslateWorld.OffsetY = -(offsetY / 2);
    }

    /// <summary>
    /// Draws one vertical pipe between two connectors and, for a duct, widens that duct's recorded
    /// vertical extent. Without a duct and with a list given, it also draws horizontal spurs from
    /// each connected element to the pipe. Null elements or elements without a floor do nothing.
    /// </summary>
    private void DrawVerticalPipe(PlotElement peMin, PlotElement peMax, IEnumerable<PlotElement> connectedElements)
    {
      if (peMin != null && peMax != null)
      {
        PlanManager pm = PlanManager.Instance;
        Floor floorMin = peMin.ParentFloor,
          floorMax = peMax.ParentFloor;

        if (floorMin == null || floorMax == null)
          return;

        // Swaps the ends so peMin is on the floor with the lower index in the plan's floor list.
        if (pm.Floors.IndexOf(floorMin) > pm.Floors.IndexOf(floorMax))
        {
          var tmpPe = peMax;
          peMax = peMin;
          peMin = tmpPe;

          floorMin = peMin.ParentFloor;
          floorMax = peMax.ParentFloor;
        }

        Point mid2d;

        DuctData peDuct = pm.GetDuctByPlotElement(peMin);

        if (peDuct == null)
        {
          // Without a duct the pipe stands at the midpoint of the two element centers; with one,
          // at the duct polygon's center of mass.
          mid2d = new Point((peMin.Center.X + peMax.Center.X) / 2, (peMin.Center.Y + peMax.Center.Y) / 2);
        }
        else
        {
          mid2d = GeometryHelper.GetPolygonCenterOfMass(peDuct.Vertices);

          // Update duct vertical values

          // Absolute installation height of the lower element, taken from its 3D element if it has none
          double peInstallHeight = peMin.InstallationHeightFromFloorBottom;
          // The element's height plus its floor bottom gives an absolute height. If it has no
          // height, the 3D element's OffsetY is converted back to meters. If that is unknown too,
          // the lower floor's top is used.
          if (double.IsNaN(peInstallHeight))
          {
            var peMin3D = Elements3D.FirstOrDefault(e3D => e3D.PlotElement2D == peMin);
            if (peMin3D != null)
              peInstallHeight = TranslateVerticalSpacingBack(peMin3D.OffsetY);
          }
          else
          {
            peInstallHeight += floorMin.FloorBottom;
          }

          double min = double.IsNaN(peInstallHeight)
            ? floorMin.FloorTop
            : peInstallHeight;

          double max = floorMax.FloorBottom;

          // Extents merge over calls: 2.5 to 6 followed by 1.0 to 9 leaves the duct at 1.0 to 9.
          if(_ductBottomValues.ContainsKey(peDuct))
          {
            double lastMin = _ductBottomValues[peDuct];
            _ductBottomValues[peDuct] = Math.Min(min, lastMin);
          }
          else
          {
            _ductBottomValues[peDuct] = min;
          }

          if (_ductTopValues.ContainsKey(peDuct))
          {
            double lastMax = _ductTopValues[peDuct];
            _ductTopValues[peDuct] = Math.Max(max, lastMax);
          }
          else
          {
            _ductTopValues[peDuct] = max;
          }
        }

        var peMinG = GetElement3DByElement2D(peMin);
        var peMaxG = GetElement3DByElement2D(peMax);

        if (peMinG != null && peMaxG != null)
        {
          // Two points at the same 2D spot, at the 3D heights of the lower and upper element, give
          // a single vertical cylinder.
          var resultPoints = new List<Point3D>()
          {
            TranslateCoordinatesToPoint3D(mid2d, peMinG.OffsetY),
            TranslateCoordinatesToPoint3D(mid2d, peMaxG.OffsetY)
          };

          ModelVisual3D mv3D = new ModelVisual3D()
          {
            Content = CreatePipes(resultPoints)
          };

          Elements.Children.Add(mv3D);
        }   

        if (peDuct == null && connectedElements != null)
        {
          foreach (var desc in connectedElements)
          {
            var pe3D = GetElement3DByElement2D(desc);
            if (pe3D != null)
            {
              // Each spur runs at its element's own height and gets no sideways floor offset.
              Elements.Children.Add(CreatePipeFromElementToPoint(desc, mid2d, GetLastPathVertix(desc), pe3D.OffsetY, 0));
            }
          }
        }
      }
    }

    /// <summary>
    /// Keeps the scene container and the lookup list in step; every element meant to be found by
    /// GetElement3DByElement2D must be added here.
    /// </summary>
    private void AddElement3D(PlotElement3D pe3D)
    {
      Elements.Children.Add(pe3D);
      Elements3D.Add(pe3D);
    }

    /// <summary>
    /// Copies the height of elements with IsSetY onto directly connected elements without it. It
    /// visits fixed elements from highest to lowest and restarts after the first one that assigns
    /// anything, so an element linked to several fixed ones takes the highest one's height. Ending
    /// relies on a set OffsetY counting as IsSetY afterwards. It returns whether anything was
    /// assigned.
    /// </summary>
    bool AutoAlignVerticalElements()
    {
      // Check whether any absolute axis are defined
      if(Elements3D.Any(p => p.IsSetY))
      {
        bool hadNewAlignedElements = false;

        // Align connected elements together until no new elements is aligned
        foreach (var fixedE3D in Elements3D.Where(p => p.IsSetY).OrderByDescending(p=>p.OffsetY).ToList())
        {
          foreach(var pe in fixedE3D.PlotElement2D.GetDirectlyConnectedElements().ToList())
          {
            var dE3D = GetElement3DByElement2D(pe);

            if(dE3D != null && !dE3D.IsSetY)
            {
              dE3D.OffsetY = fixedE3D.OffsetY;
              hadNewAlignedElements = true;
            }                            
          }

          if(hadNewAlignedElements)
          {
            AutoAlignVerticalElements();
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Gets The last vertix of the given plot element in the connection path, add NaN values if there isn't a vertix
    /// </summary>
    /// <param name="pe"></param>
    /// <returns></returns>
    Point GetLastPathVertix(PlotElement pe)
    {
      PlotConnector connection = null;

      // Only external connectors and sub-connectors have an outgoing connection here; any other
      // element gives the NaN point.
      if (pe is PlotElementExternalConnector)
      {
        connection = ((PlotElementExternalConnector)pe).PortOut.Connection;
      }
      else if (pe is PlotElementExternalSubConnector)
      {
        connection = ((PlotElementExternalSubConnector)pe).PortOut.Connection;
      }

      if (connection != null && connection.PathVertices.Count > 1)
        return connection.PathVertices[1];

      return new Point(double.NaN, double.NaN);
    }

    /// <summary>
    /// Builds a flat pipe at height vPos from the connector's center to pCenter, with at most one
    /// corner.
    /// </summary>
    ModelVisual3D CreatePipeFromElementToPoint(PlotElement peConnector, Point pCenter, Point pPrev, double vPos, double currOffsetX)
    {
      ModelVisual3D resultVisual = new ModelVisual3D();
      // -> Peer-to-peer connection
      var projectedpoints = new List<Point>();
      projectedpoints.Add(peConnector.Center);

      // A corner is added only when both X and Y differ and the previous vertex is known;
      // otherwise the two points are joined directly.
      if (peConnector.Center.X != pCenter.X)
      {
        if (peConnector.Center.Y != pCenter.Y)
        {
          if (!double.IsNaN(pPrev.X) && !double.IsNaN(pPrev.Y))
          {
            // Create a 90-deg corner from the floors peconnector to the building center pipeline, such that we go first along that axis where we come from.

            Point p1 = new Point(pCenter.X, peConnector.Center.Y);
            Point p2 = new Point(peConnector.Center.X, pCenter.Y);

            // The corner farther from the previous vertex is kept. Connector (0,0), center (10,10)
            // and previous (0,-5) give p1 (10,0) at 11.2 and p2 (0,10) at 15, so p2 is added and
            // the pipe goes along Y first, the axis it arrived on.
            if ((p1 - pPrev).Length > (p2 - pPrev).Length)
              projectedpoints.Add(p1);
            else
              projectedpoints.Add(p2);
          }
        }
      }

      projectedpoints.Add(pCenter);

      List<Point3D> resultPoints = TranslateVertices(projectedpoints, vPos, vPos, true, currOffsetX);
      resultVisual.Content = CreatePipes(resultPoints);

      return resultVisual;
    }

    /// <summary>
    /// With the check on, only units, outdoor units and external connectors are moved. OffsetX
    /// works out to centerPoint.X minus CenterPoint.X, and likewise for Z, so the element's center
    /// ends on the point. For example center X 8 and point X 50 give OffsetX 42.
    /// </summary>
    void CenterElementToPoint3D(PlotElement3D pe3D, Point3D centerPoint, bool checkIfCenterable)
    {
      if (checkIfCenterable && !(pe3D is PlotElement3DIndoorUnit || pe3D is PlotElement3DOutdoorUnit || pe3D is PlotElement3DExternalConnector))
        return;


      Point3D bounds = pe3D.CenterPoint;
      pe3D.OffsetX = pe3D.OffsetX + (centerPoint.X - (pe3D.OffsetX + bounds.X));
      pe3D.OffsetZ = pe3D.OffsetZ + (centerPoint.Z - (pe3D.OffsetZ + bounds.Z));
    }

    /// <summary>
    /// Turns 2D path vertices into 3D points with a flat middle run at the extreme height, the
    /// higher one when runAbove is true. Vertical steps are inserted where the height changes.
    /// offsetX is added to every X. Start 10 and end 30 over A, B, C give A10, A30, B30, C30; over
    /// just A, B they give A10, B10, B30.
    /// </summary>
    List<Point3D> TranslateVertices(List<Point> points2D, double vPosStart, double vPosEnd, bool runAbove, double offsetX)
    {
      var resultPoints = new List<Point3D>();

      double extremeVPos = runAbove ? Math.Max(vPosStart, vPosEnd) : Math.Min(vPosStart, vPosEnd);

      int count = points2D.Count;

      double currVPos = 0;

      Point3D prevPoint = default(Point3D);

      for (var i = 0; i < count; ++i)
      {
        Point elemPoint = points2D[i];

        // Go up or down to have a constant vertical location of the pipeline
        if (i == 0)        
        {
          prevPoint = TranslateCoordinatesToPoint3D(elemPoint, vPosStart);
          currVPos = vPosStart;
        }
        else if (i == count - 1)        
        {
          if (currVPos != vPosEnd)
          {
            var trAdd = TranslateCoordinatesToPoint3D(elemPoint, currVPos);
            resultPoints.Add(new Point3D(trAdd.X + offsetX, trAdd.Y, trAdd.Z));
            currVPos = vPosEnd;
          }
          
        }
        else
        {
          if (extremeVPos != currVPos)
          {
            var trAdd = TranslateCoordinatesToPoint3D(points2D[i - 1], extremeVPos);
            resultPoints.Add(new Point3D(trAdd.X + offsetX, trAdd.Y, trAdd.Z));
            currVPos = extremeVPos;
          }
        }

        prevPoint = TranslateCoordinatesToPoint3D(elemPoint, currVPos);
        resultPoints.Add(new Point3D(prevPoint.X + offsetX, prevPoint.Y, prevPoint.Z));
      }

      return resultPoints;
    }

    /// <summary>
    /// The 2D plan units are used directly as scene units, so these mappings return their input
    /// unchanged; they are the single place to change the mapping.
    /// </summary>
    public static double TranslateValue(double value2D)
    {
      return value2D;
    }

    public static Point TranslateCoordinates(Point posFloor2D)
    {
      return posFloor2D;
    }

    public static List<Point> TranslateCoordinates(List<Point> posFloor2D)
    {
      return posFloor2D;
    }

    /// <summary>
    /// 2D X maps to 3D X, 2D Y to 3D Z, and the vertical position becomes 3D Y.
    /// </summary>
    public static Point3D TranslateCoordinatesToPoint3D(Point posFloor2D, double verticalPos)
    {
      Point ppos = TranslateCoordinates(posFloor2D);

      return new Point3D(ppos.X, verticalPos, ppos.Y);
    }

    public static Vector TranslateVector(Vector posFloor2D)
    {
      return posFloor2D;
    }

    /// <summary>
    /// Converts meters to scene units: 3 m at 50 pixels per meter gives 150.
    /// </summary>
    public static double TranslateVerticalSpacing(double meters)
    {
      return TranslateValue(PlanManager.Instance.PixelPerMeter * meters);
    }

    /// <summary>
    /// Negative values are measured down from the floor top: height 3 and -0.5 give 2.5 m, 125 at
    /// 50 pixels per meter.
    /// </summary>
    public static double TranslateVerticalPosition(double meters, double floorHeight)
    {
      if (meters < 0)
        return TranslateValue(PlanManager.Instance.PixelPerMeter * (floorHeight + meters));
      else
        return TranslateValue(PlanManager.Instance.PixelPerMeter * meters);
    }

    /// <summary>
    /// Inverse of TranslateVerticalSpacing: turns scene units back into meters.
    /// </summary>
    public static double TranslateVerticalSpacingBack(double yValue)
    {
      return yValue / PlanManager.Instance.PixelPerMeter;
    }

    #region Scene Manips

    /// <summary>
    /// Adds the increments, in degrees, to the current angles about the scene's X and Y axes; a
    /// rotation that is not axis-angle is left alone.
    /// </summary>
    private void RotateScene(double angleX, double angleY)
    {
      var axisAngleX = TfmRotationSceneX.Rotation as AxisAngleRotation3D;
      if (axisAngleX != null)
      {
        axisAngleX.Angle += angleX;
      }
      
      var axisAngleY = TfmRotationSceneY.Rotation as AxisAngleRotation3D;
      if (axisAngleY != null)
      {
        axisAngleY.Angle += angleY;
      }
    }
    
    private void ShiftScene(double offsetH, double offsetV)
    {
      // Mouse movement is scaled by 0.3. Horizontal movement shifts world X and vertical movement
      // shifts world Y.
      const double shiftFactor = 0.3;

      double toffsetX = TfmTranslateWorld.OffsetX + shiftFactor*offsetH;
      double toffsetZ = TfmTranslateWorld.OffsetY + shiftFactor*offsetV;

      TfmTranslateWorld.OffsetX = toffsetX;
      TfmTranslateWorld.OffsetY = toffsetZ;
    }

    #endregion Scene Manips

    #region Camera Switches

    private void SetPCamera()
    {
      // The camera stays at the origin looking down negative Z; zoom moves the world transform,
      // not the camera.
      viewportMain.Camera = new PerspectiveCamera( // Position
                                                   new Point3D(0, 0, 0),
                                                   // Look direction; its angle is set by the transformation of the scene
                                                   new Vector3D(0, 0, -1),
                                                   // Up direction
                                                   new Vector3D(0, 1, 0),
                                                   // Field of view
                                                   60);
    }

    private void SetOCamera()
    {
      // A new camera starts with width 30; the orthographic path of ResetView then rebinds the
      // slider, which sets the width to 50.
      viewportMain.Camera = new OrthographicCamera( // Position
                                                    new Point3D(0, 0, 50),
                                                    // Look direction; its angle is set by the transformation of the scene
                                                    new Vector3D(0, 0, -500),
                                                    // Up direction
                                                    new Vector3D(0, 1, 0),
                                                    // Width
                                                    30);
    }

    #endregion Camera Switches

    #region Utility

    /// <summary>
    /// Resets the camera focus, translation and rotation
    /// </summary>
    private void ResetView()
    {
      // Perspective resets the angles and rebinds the slider to the world, which also resets the Z
      // offset to 0. Orthographic recreates the camera, sets its angles and rebinds the slider to
      // the new camera's width. In both cases the world's X and Y shift is cleared.
      if (viewportMain.Camera is PerspectiveCamera)
      {
        ((AxisAngleRotation3D)TfmRotationSceneX.Rotation).Angle = 20;
        ((AxisAngleRotation3D)TfmRotationSceneY.Rotation).Angle = 40;

        BindSliderToWorld();
      }
      else if (viewportMain.Camera is OrthographicCamera)
      {
        SetOCamera();

        ((AxisAngleRotation3D)TfmRotationSceneX.Rotation).Angle = 0.2;
        ((AxisAngleRotation3D)TfmRotationSceneY.Rotation).Angle = 0;

        BindSliderToCamera();
      }

      TfmTranslateWorld.OffsetX = 0;
      TfmTranslateWorld.OffsetY = 0;
    }

    private void SetView(string direction)
    {
      double sceneX = 0;
      double sceneY = 0;

      switch (direction)
      {
        case "left":
          {
            sceneX = 0;
            sceneY = 90;
            break;
          }
        case "top":
          {
            sceneX = 90;
            sceneY = 0;
            break;
          }
        case "right":
          {
            sceneX = 0;
            sceneY = -90;
            break;
          }
        case "bottom":
          {
            sceneX = -90;
            sceneY = 0;
            break;
          }
        // Any other direction leaves the view unchanged.
        default:
          return;
      }

      // The angles are replaced, not added to, and only for one of the two camera types.
      if (viewportMain.Camera is PerspectiveCamera)
      {
        ((AxisAngleRotation3D)TfmRotationSceneX.Rotation).Angle = sceneX;
        ((AxisAngleRotation3D)TfmRotationSceneY.Rotation).Angle = sceneY;
      }
      else if (viewportMain.Camera is OrthographicCamera)
      {
        ((AxisAngleRotation3D)TfmRotationSceneX.Rotation).Angle = sceneX;
        ((AxisAngleRotation3D)TfmRotationSceneY.Rotation).Angle = sceneY;
      }
    }

    /// <summary>
    /// Gets a already drawn 3d element from the 2d element, null of there isn't a drawn element.
    /// </summary>
    /// <param name="pe"></param>
    /// <returns></returns>
    PlotElement3D GetElement3DByElement2D(PlotElement pe)
    {
      // Linear search through the current build's list, returning the first match; null input or
      // no match gives null.
      if(pe != null)
      {
        foreach(var e3D in Elements3D)
        {
          if (e3D.PlotElement2D == pe)
            return e3D;
        }
      }

      return null;
    }

    #endregion Utility

    #endregion Methods

    #region Events
    #region Navigation

    #region Buttons
    private void btnLeft_Click(object sender, RoutedEventArgs e)
    {
      // Each click turns the scene 5 degrees about the vertical axis.
      RotateScene(0, 5);
    }

    private void btnRight_Click(object sender, RoutedEventArgs e)
    {
      RotateScene(0, -5);
    }
    #endregion Buttons
    #region Rotation Control
    void rcSceneRotation_ValueUpdated(object sender, EventArgs e)
    {
      var val = ((RotationControl)sender).Value;
      // The control's X moves rotation about the Y axis at factor 0.6, and its Y moves rotation
      // about the X axis at factor 0.2.
      RotateScene(0.2*val.Y, 0.6*val.X);
    }

    #endregion Rotation Control
    #region Viewport

    private void viewportMain_MouseMove(object sender, MouseEventArgs e)
    {
      if (e.LeftButton == MouseButtonState.Pressed)
      {
        Point p = e.GetPosition(cvBackground);
        // Screen Y grows downward while world Y grows upward, so the vertical delta is negated.
        // The stored position is updated on every move, so deltas stay incremental.
        ShiftScene(p.X - _lastMousePos.X, -(p.Y - _lastMousePos.Y));

        _lastMousePos = p;
      }
      else if (e.RightButton == MouseButtonState.Pressed)
      {
        Point p = e.GetPosition(cvBackground);
        // Right drag rotates one degree per pixel: vertical movement turns the scene about X and
        // horizontal movement about Y.
        RotateScene(p.Y - _lastMousePos.Y, p.X - _lastMousePos.X);

        _lastMousePos = p;
      }
    }

    private void viewportMain_MouseWheel(object sender, MouseWheelEventArgs e)
    {
      if (viewportMain.Camera is PerspectiveCamera)
      {
        // Steps of 10 along Z. A step that would leave the limits is dropped, not clamped: OffsetZ
        // 595 plus 10 gives 605, above 600, so nothing changes.
        double offs = TfmTranslateWorld.OffsetZ + (e.Delta < 0 ? -10 : 10);
        if (offs >= zoomOutPCamera && offs <= zoomInPCamera)
          TfmTranslateWorld.OffsetZ = offs;
      }
      else
      {
        // In orthographic mode the wheel changes the slider by 1 and so changes the bound camera
        // width. Wheel down widens the view and zooms out.
        double nval = slider1.Value + (e.Delta < 0 ? 1 : -1);

        if (nval >= slider1.Minimum && nval <= slider1.Maximum)
          slider1.Value = nval;
      }
    }

    #endregion Viewport

    #region Background canvas

    private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
    {
      // Records the start of a drag so the first MouseMove delta is measured from here.
      _lastMousePos = e.GetPosition(cvBackground);

      if (e.LeftButton == MouseButtonState.Pressed)
      {
        cvBackground.Cursor = Cursors.ScrollAll;
      }
      else if (e.RightButton == MouseButtonState.Pressed)
      {
        cvBackground.Cursor = CustomCursors.Rotate;
      }
    }

    private void cvBackground_MouseUp(object sender, MouseButtonEventArgs e)
    {
      cvBackground.Cursor = Cursors.Hand;
    }

    private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      Close();
    }

    /// <summary>
    /// Switching cameras replaces the camera, then ResetView rebinds the slider to match it.
    /// </summary>
    private void radioButtonPCamera_Checked(object sender, RoutedEventArgs e)
    {
      SetPCamera();
      ResetView();
    }

    private void radioButtonOCamera_Checked(object sender, RoutedEventArgs e)
    {
      SetOCamera();
      ResetView();
    }

    private void buttonRefresh_Click(object sender, RoutedEventArgs e)
    {
      BuildScene();
    }

    private void checkBoxEC_Checked(object sender, RoutedEventArgs e)
    {
      // Connector visibility is passed in when the 3D elements are created, so the scene is
      // rebuilt to apply it.
      _showEC = true;
      BuildScene();
    }

    private void checkBoxEC_Unchecked(object sender, RoutedEventArgs e)
    {
      _showEC = false;
      BuildScene();
    }

    private void buttonResetView_Click(object sender, RoutedEventArgs e)
    {
      ResetView();
    }

    #endregion Background canvas
    #endregion Navigation

    #region Other

    private void vText_Loaded(object sender, RoutedEventArgs e)
    {
    }

    private void buttonViewTop_Click(object sender, RoutedEventArgs e)
    {
      SetView("top");
    }

    private void buttonViewLeft_Click(object sender, RoutedEventArgs e)
    {
      SetView("left");
    }

    private void buttonViewRight_Click(object sender, RoutedEventArgs e)
    {
      SetView("right");
    }

    private void buttonViewBottom_Click(object sender, RoutedEventArgs e)
    {
      SetView("bottom");
    }

    #endregion Other

    private void Window_KeyUp(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.F5)
        BuildScene();

    }
    #endregion Events

    /// <summary>
    /// Wraps the fitted clone in a new ContainerVisual for the print helpers.
    /// </summary>
    private Visual PrepareVisualForPrinting(Visual v, PageSize pageSize)
    {
      return new ContainerVisual() { Children = { v } };
    }

    private void buttonPrint_Click(object sender, RoutedEventArgs e)
    {
      var pd = new System.Windows.Controls.PrintDialog();

      var result = pd.ShowDialog();

      // Printing only goes ahead when the dialog is confirmed and it supplies both a queue and a
      // ticket.
      if (result == true && pd.PrintQueue != null && pd.PrintTicket != null)
      {
        var capabilities = pd.PrintQueue.GetPrintCapabilities(pd.PrintTicket);

        var pageSize = new PageSize(capabilities, pd.PrintTicket);

        

        using (var vc = new VisualCloner())
        {
          // Clone the source Visual to a FrameworkElement
          var clone = vc.CloneVisual(viewportMain) as FrameworkElement;
          if (clone == null)
          {
            return;
          }

          clone.FitFrameworkElementToPage(pageSize, true, true, new Thickness(25), true);
          var testVisual = PrepareVisualForPrinting(clone, pageSize);
          if (testVisual != null)
          {
            PrintHelper.PrintVisualsAsXpsDocument(new List<Visual>() { testVisual }, Properties.Resources.DefaultFileName_Print3D, pd, null);
          }
        }                
      }
    }

    private void buttonPrintPreview_Click(object sender, RoutedEventArgs e)
    {
      // No dialog is shown; the preview uses the queue and ticket a new PrintDialog starts with.
      var pd = new System.Windows.Controls.PrintDialog();

      if (pd.PrintQueue != null && pd.PrintTicket != null)
      {
        var capabilities = pd.PrintQueue.GetPrintCapabilities(pd.PrintTicket);

        var pageSize = new PageSize(capabilities, pd.PrintTicket);

        using (var vc = new VisualCloner())
        {
          // Clone the source Visual to a FrameworkElement
          var clone = vc.CloneVisual(viewportMain) as FrameworkElement;
          if (clone == null)
          {
            return;
          }

          clone.FitFrameworkElementToPage(pageSize, true, true, new Thickness(25), true);
          var testVisual = PrepareVisualForPrinting(clone, pageSize);

          if (testVisual != null)
          {
            // The preview document is shown in a modal dialog owned by this window, titled with
            // the project name.
            PrintHelper.ShowPreviewXps(new List<Visual>() { testVisual }, pageSize.PrintSize, PlanManager.Instance.ProjectName,
              d =>
              {
                var pdialog = new Dialogs.PrintPreviewDialog { Owner = this, Document = d, Title = String.Format("{0} - {1}", Properties.Resources.DialogTitle_PrintPreview, PlanManager.Instance.ProjectName) };
                pdialog.ShowDialog();
              });
          }
        }
      }
    }
  }
}
