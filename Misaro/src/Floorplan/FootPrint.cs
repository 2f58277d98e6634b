/*
 * A WPF Canvas that hosts one floor plan. It stacks six child canvases over an invisible
 * background rectangle, keeps the FPDrawing list shown on the drawing layer, and creates the
 * control point and control line shapes. Mouse events from the canvas, its control shapes and its
 * structural elements are all forwarded to FPTool.CurrentTool, so the active tool decides the
 * behaviour. Each instance joins a static list when it is constructed and leaves it in Destroy.
 * Clone copies rooms and walls to another footprint through a map from old to new control points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using Misaro.Core;
using Misaro.Floorplan.Tools;
using Misaro.Floorplan.StructuralElements;

namespace Misaro.Floorplan {
  public class FootPrint : Canvas {
    #region Private Static Variables
    /// <summary>
    /// Registry of constructed footprints: the constructor adds to it and Destroy removes from it.
    /// </summary>
    private static List<FootPrint> _allFootPrints = new List<FootPrint>();
    #endregion
    
    #region Private Variables
    /// <summary>
    /// Counter behind GetAutoRoomName. It is pre-incremented, so the first name uses 1, and Destroy
    /// resets it to zero.
    /// </summary>
    private uint _numCreatedRooms;
    private bool _enabled;
    #endregion
    
    #region Protected Variables
    protected Rectangle RectBg;
    #endregion
    
    #region Public Properties
    public static List<FootPrint> AllFootPrints { get { return _allFootPrints; } }
    public List<FPDrawing> Drawings { get; private set; }
    /// <summary>
    /// Builds a new filtered list on every read, so changing the returned list does not affect
    /// Drawings.
    /// </summary>
    public List<RoomDrawing> Rooms { get { return Drawings.OfType<RoomDrawing>().ToList<RoomDrawing>(); } }
    public Canvas DrawingLayer { get; private set; }
    public Canvas InfoLayer { get; private set; }
    public Canvas ControlLineLayer { get; private set; }
    public Canvas StructuralElementLayer { get; private set; }
    public Canvas GizmoLayer { get; private set; }
    public Canvas ControlPointLayer { get; private set; }
    /// <summary>
    /// Disabling turns off hit testing for the whole canvas, clears the selection and hides the
    /// shared properties window. Enabling only restores hit testing.
    /// </summary>
    public bool Enabled {
      get { return _enabled; }
      set {
        _enabled = value;
        IsHitTestVisible = value;
        if (!value) {
          UnselectAllDrawings();
          FPManager.PropertiesWindow.Hide();
        }
      }
    }
    #endregion
    
    #region CTORs
    /// <summary>
    /// Children are added in z-order: background first, then the drawing, info, control line,
    /// structural element, gizmo and control point layers, so control points sit on top and are hit
    /// first. InfoLayer is not hit-testable, so it never blocks clicks on the layers beneath it.
    /// </summary>
    public FootPrint(double width, double height) {
      _allFootPrints.Add(this);
      RectBg = new Rectangle();
      Children.Add(RectBg);
      DrawRectBg(width, height);
      
      DrawingLayer = new Canvas();
      Children.Add(DrawingLayer);
      
      InfoLayer = new Canvas();
      InfoLayer.IsHitTestVisible = false;
      Children.Add(InfoLayer);
      
      ControlLineLayer = new Canvas();
      Children.Add(ControlLineLayer);
      
      StructuralElementLayer = new Canvas();
      Children.Add(StructuralElementLayer);
      
      GizmoLayer = new Canvas();
      Children.Add(GizmoLayer);
      
      ControlPointLayer = new Canvas();
      Children.Add(ControlPointLayer);
      
      Drawings = new List<FPDrawing>();
      
      _numCreatedRooms = 0;
      FPTool.TriggerAutoTools();
      
      Focusable = true;
      
      // The event is static, so any floor whose drawing area changes resizes this footprint's
      // background to that floor's size.
      Floor.DrawingAreaChanged += Instance_DrawingAreaChanged;

      MouseMove += FootPrint_MouseMove;
      MouseLeftButtonDown += FootPrint_MouseLeftButtonDown;
      MouseLeftButtonUp += FootPrint_MouseLeftButtonUp;
      
      InitializeContextMenu();
    }
    #endregion
    
    #region Public Methods
    /// <summary>
    /// The rectangle is white but has zero opacity. It is invisible yet still has a fill, so mouse
    /// events are caught across the whole drawing area.
    /// </summary>
    protected void DrawRectBg(double width, double height) {
      RectBg.Fill = Brushes.White;
      RectBg.Width = width;
      RectBg.Height = height;
      RectBg.Opacity = 0.0;
    }
    #endregion
    #region Private Methods
    private void Instance_DrawingAreaChanged(object sender, EventArgs e) {
      Floor f = sender as Floor;
      if (f != null) {
        DrawRectBg(f.DrawingAreaWidth, f.DrawingAreaHeight);
      }
    }
    
    private void InitializeContextMenu() {
      ContextMenu = new System.Windows.Controls.ContextMenu();
      ContextMenu.SnapsToDevicePixels = true;
      ContextMenu.Visibility = Visibility.Hidden;
    }
    #endregion
    
    
    #region Public Methods
    /// <summary>
    /// Returns false and changes nothing when the drawing is not in this footprint. Otherwise the
    /// drawing is destroyed before it is removed, and the plan is flagged as changed.
    /// </summary>
    public bool RemoveDrawing(FPDrawing drawing, bool affectControlElements) {
      if (Drawings.Contains(drawing)) {
        drawing.Destroy(affectControlElements);
        Drawings.Remove(drawing);
        FPManager.IsChangedFloorPlan = true;
        return true;
      }
      return false;
    }
    
    public string GetAutoRoomName() {
      // Example: on a fresh footprint the first call gives "Raum 1" and the second gives "Raum 2".
      return string.Format("Raum {0}", ++_numCreatedRooms);
    }
    

    /// <summary>
    /// The 11 by 11 square is shifted back by 6. For p = (100, 50) it spans 94 to 105 horizontally
    /// and 44 to 55 vertically, about half a pixel off centre.
    /// </summary>
    public Shape CreateControlPointShape(Point p) {
      
      Rectangle r = new Rectangle() {
        Fill = FPStyleManager.BrushControlPointFill,
        Width = 11,
        Height = 11
      };
      
      Canvas.SetLeft(r, p.X - 6);
      Canvas.SetTop(r, p.Y - 6);
      
      ControlPointLayer.Children.Add(r);
      
      r.MouseEnter += ControlPointShape_MouseEnter;
      r.MouseLeave += ControlPointShape_MouseLeave;
      
      return r;
    }
    
    public System.Windows.Shapes.Line CreateControlLineShape(Point p1, Point p2) {
      Line l = new Line() {
        Stroke = FPStyleManager.BrushControlLineStroke,
        StrokeThickness = FPStyleManager.ControlLineThickness,
        X1 = p1.X,
        Y1 = p1.Y,
        X2 = p2.X,
        Y2 = p2.Y,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round
      };
      
      ControlLineLayer.Children.Add(l);
      
      l.MouseEnter += ControlLineShape_MouseEnter;
      l.MouseLeave += ControlLineShape_MouseLeave;
      l.MouseLeftButtonUp += ControlLineShape_MouseLeftButtonUp;
      
      return l;
    }
    
    /// <summary>
    /// Adding is idempotent for both the list and the layer, but the plan is flagged as changed
    /// even when the drawing was already present. A null drawing is ignored.
    /// </summary>
    public void AddDrawing(FPDrawing drawing) {
      if (drawing != null) {
        if (!Drawings.Contains(drawing)) {
          Drawings.Add(drawing);
        }
        if (!DrawingLayer.Children.Contains(drawing.Drawing)) {
          DrawingLayer.Children.Add(drawing.Drawing);
        }
        FPManager.IsChangedFloorPlan = true;
      }
    }
    
    /// <summary>
    /// Walks the layer by index and yields only shapes that GetControlPointByShape resolves to a
    /// ControlPoint.
    /// </summary>
    public IEnumerable<ControlPoint> GetControlPoints() {
      for (int i = 0; i < ControlPointLayer.Children.Count; i++) {
        Shape s = ControlPointLayer.Children[i] as Shape;
        if (s != null) {
          ControlPoint cp = ControlPoint.GetControlPointByShape(s);
          if (cp != null) {
            yield return cp;
          }
        }
      }
    }
    
    public FPDrawing GetDrawingByDrawingShape(Shape shape) {
      if (shape != null) {
        foreach (FPDrawing d in Drawings) {
          if (d.Drawing == shape) {
            return d;
          }
        }
      }
      return null;
    }
    
    /// <summary>
    /// These lookups are lazy and enumerate the Drawings list, so Drawings must not change while
    /// their results are being read.
    /// </summary>
    public IEnumerable<FPDrawing> GetDrawingsByControlPointShape(Shape shape) {
      foreach (FPDrawing d in Drawings) {
        if (d.HasControlPointWithShape(shape)) {
          yield return d;
        }
      }
    }
    
    public IEnumerable<FPDrawing> GetDrawingsByControlPoint(ControlPoint cp) {
      foreach (FPDrawing d in Drawings) {
        if (d.ControlPoints.Contains(cp)) {
          yield return d;
        }
      }
    }
    
    public IEnumerable<FPDrawing> GetDrawingsByControlLineShape(Line line) {
      foreach (FPDrawing d in Drawings) {
        if (d.HasControlLineWithShape(line)) {
          yield return d;
        }
      }
    }
    
    /// <summary>
    /// The layer check guards the event wiring, so adding the same element twice does not forward
    /// its events twice.
    /// </summary>
    public void AddStructuralElement(FPElement elm) {
      if ((elm != null) && !StructuralElementLayer.Children.Contains(elm)) {
        elm.MouseLeftButtonDown += StructuralElement_MouseLeftButtonDown;
        elm.MouseLeftButtonUp += StructuralElement_MouseLeftButtonUp;
        elm.Redrawn += StructuralElement_Redrawn;
        StructuralElementLayer.Children.Add(elm);
      }
    }
    
    public bool HasControlPointShape(Shape shape) {
      if (ControlPointLayer.Children.Contains(shape)) {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Clears every drawing first, so passing null simply deselects all of them.
    /// </summary>
    public void SelectDrawing(FPDrawing drawing) {
      Drawings.ForEach(d => { d.Selected = false; });
      if (drawing != null) {
        drawing.Selected = true;
      }
    }
    
    public void SelectDrawings(IEnumerable<FPDrawing> drawings) {
      Drawings.ForEach(d => { d.Selected = false; });
      foreach (FPDrawing d in drawings) {
        d.Selected = true;
      }
    }
    
    public void UnselectAllDrawings() {
      Drawings.ForEach(d => { d.Selected = false; });
    }

    public IEnumerable<FPDrawing> GetSelectedDrawings() {
      return Drawings.Where(d => { return d.Selected; });
    }
    
    /// <summary>
    /// Snapshots the selection first, because RemoveDrawing changes Drawings and would break the
    /// lazy Where query partway through.
    /// </summary>
    public void RemoveSelectedDrawings() {
      List<FPDrawing> drawings = GetSelectedDrawings().ToList<FPDrawing>();
      while (drawings.Count > 0) {
        FPDrawing d = drawings[0];
        drawings.RemoveAt(0);
        RemoveDrawing(d, true);
      }
    }
    
    /// <summary>
    /// Keeps removing the first drawing, with control elements affected, until Drawings is empty,
    /// then resets room numbering.
    /// </summary>
    public void Destroy() {
      if (_allFootPrints.Contains(this)) {
        _allFootPrints.Remove(this);
      }
      while (Drawings.Count > 0) {
        RemoveDrawing(Drawings[0], true);
      }
      _numCreatedRooms = 0;
    }
    
    /// <summary>
    /// Works in two passes. It first collects the control lines and points that no drawing
    /// references, then destroys them, so the static collections are not changed while they are
    /// being enumerated.
    /// </summary>
    public static void CleanUpControlLayer() {
      List<ControlLine> cls = new List<ControlLine>();
      foreach (ControlLine cl in ControlLine.AllControlLines) {
        if (FPDrawing.GetDrawingsByControlLine(cl).Count() == 0) {
          cls.Add(cl);
        }
      }
      List<ControlPoint> cps = new List<ControlPoint>();
      foreach (ControlPoint cp in ControlPoint.AllControlPoints) {
        if (FPDrawing.GetDrawingsByControlPoint(cp).Count() == 0) {
          cps.Add(cp);
        }
      }
      while (cls.Count > 0) {
        ControlLine cl = cls[0];
        cls.RemoveAt(0);
        cl.Destroy();
      }
      while (cps.Count > 0) {
        ControlPoint cp = cps[0];
        cps.RemoveAt(0);
        cp.Destroy();
      }
    }
    
    /// <summary>
    /// Copies only the control points used by at least one room. A wall is cloned only when both of
    /// its endpoints were copied. Rooms reuse the same map, so they share the copied points.
    /// </summary>
    public void Clone(FootPrint fpTarget) {
      Dictionary<ControlPoint, ControlPoint> dicCPs = new Dictionary<ControlPoint, ControlPoint>();
      foreach (ControlPoint cp in GetControlPoints()) {
        IEnumerable<RoomDrawing> rds = RoomDrawing.GetRoomDrawingsByControlPoint(cp);
        if (rds.Count() > 0) {
          dicCPs[cp] = cp.Clone(fpTarget);
        }
      }
      foreach (Wall wall in Wall.Walls.Where(w => { return w.ParentFootPrint == this; }).ToList<Wall>()) {
        if (dicCPs.ContainsKey(wall.CP1) && dicCPs.ContainsKey(wall.CP2)) {
          ControlPoint cp1 = dicCPs[wall.CP1];
          ControlPoint cp2 = dicCPs[wall.CP2];
          wall.Clone(cp1, cp2, fpTarget);
        }
      }
      foreach (FPDrawing d in Drawings) {
        RoomDrawing rd = d as RoomDrawing;
        if (rd != null) {
          rd.Clone(dicCPs, fpTarget);
        }
      }
    }
    #endregion


    #region Events
    /// <summary>
    /// These handlers only forward to FPTool.CurrentTool, so switching the tool changes how the
    /// footprint reacts without any rewiring.
    /// </summary>
    void FootPrint_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
      FPTool.CurrentTool.OnFootPrint_MouseLeftButtonUp(e);
    }

    void FootPrint_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
      // Focus goes to the canvas before the tool sees the click, so keyboard commands route
      // through the footprint.
      Focus();
      Keyboard.Focus(this);
      FPTool.CurrentTool.OnFootPrint_MouseLeftButtonDown(e);
    }

    void FootPrint_MouseMove(object sender, MouseEventArgs e) {
      FPTool.CurrentTool.OnFootPrint_MouseMove(e);
    }

    void ControlPointShape_MouseEnter(object sender, MouseEventArgs e) {
      FPTool.CurrentTool.OnControlPointShape_MouseEnter(sender as Shape, e);
    }

    void ControlPointShape_MouseLeave(object sender, MouseEventArgs e) {
      FPTool.CurrentTool.OnControlPointShape_MouseLeave(sender as Shape, e);
    }
    
    void ControlLineShape_MouseEnter(object sender, MouseEventArgs e) {
      FPTool.CurrentTool.OnControlLineShape_MouseEnter(sender as Shape, e);
    }

    void ControlLineShape_MouseLeave(object sender, MouseEventArgs e) {
      FPTool.CurrentTool.OnControlLineShape_MouseLeave(sender as Shape, e);
    }

    void ControlLineShape_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
      FPTool.CurrentTool.OnControlLineShape_MouseLeftButtonUp(sender as Shape, e);
    }
    
    void StructuralElement_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
      FPTool.CurrentTool.OnStructuralElement_MouseLeftButtonDown(sender as FPElement, e);
    }

    void StructuralElement_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
      FPTool.CurrentTool.OnStructuralElement_MouseLeftButtonUp(sender as FPElement, e);
    }
    
    void StructuralElement_Redrawn(object sender, EventArgs e) {
      FPTool.CurrentTool.OnStructuralElement_Redrawn(sender as FPElement, e);
    }
    #endregion
  }
}
