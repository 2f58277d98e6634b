/*
 * Provides an on-plot editor for a connector's bend points. It turns the PlotConnector in its
 * DataContext into point and segment handle view models and listens to their drag, fix, remove and
 * add events. It writes edited positions back as the connector's UserVertices and asks the
 * connector to rebuild. InitControlPoints rebuilds the handles; it runs on DataContext changes, on
 * every EditMode assignment and after each committed edit, so Vertices and Segments are replaced
 * rather than patched. Live drags only preview the shape, while fix, remove and add also
 * straighten points and flag the plan as changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Misaro.Annotations;
using Misaro.Core;
using Misaro.Plot;
using Misaro.Utils;
using BelmeVan.Utils;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;

namespace Misaro.Tools
{
  /// <summary>
  /// Interaction logic for EditPathGizmo.xaml
  /// </summary>
  public partial class EditPathGizmo : UserControl, INotifyPropertyChanged
  {
    #region Private variables -------------------------------------------------
    /// <summary>
    /// Handles in path order; right after a rebuild, Segments[k] joins Vertices[k] and Vertices[k +
    /// 1].
    /// </summary>
    private List<PipeControlPointViewModel> _vertices;
    private List<PipeControlSegmentViewModel> _segments;
    /// <summary>
    /// Chooses the handle source in InitControlPoints: PathVertices in Add mode, UserVertices
    /// otherwise.
    /// </summary>
    private ConnectorEditMode _editMode;
    #endregion ----------------------------------------------------------------

    #region Construction and Initialization -----------------------------------
    public EditPathGizmo()
    {
      InitializeComponent();
      // Each subscription here has a matching removal in EditPathGizmo_Unloaded; a handler added
      // here needs one there too.
      DataContextChanged += EditPathGizmo_DataContextChanged;
      PipeControlPoint.DragStarted += PipeControlElement_DragStarted;
      PipeControlPoint.PositionChanged += PipeControlPoint_PositionChanged;
      PipeControlPoint.Fixed += PipeControlPoint_Fixed;
      PipeControlSegment.DragStarted += PipeControlElement_DragStarted;
      PipeControlSegment.PositionChanged += PipeControlSegment_PositionChanged;
      PipeControlSegment.Fixed += PipeControlSegment_Fixed;
      PipeControlSegment.Removed += PipeControlSegment_Removed;
      PipeControlSegment.AddClicked += PipeControlSegment_AddClicked;
     
      CloseCommand = new RelayCommand(CloseRequested);
      // The connector toolbar gets this gizmo as its DataContext and becomes the current toolbar;
      // Cleanup undoes both steps.
      var win = WindowMain.Instance;
      win.toolBarEditConnector.DataContext = this;
      win.SetCurrentToolBar(win.toolBarEditConnector);

      Unloaded += EditPathGizmo_Unloaded;
    }

    /// <summary>
    /// Detaches every handler attached in the constructor; the toolbar is left alone here and is
    /// restored by Cleanup.
    /// </summary>
    private void EditPathGizmo_Unloaded(object sender, RoutedEventArgs e)
    {
      DataContextChanged -= EditPathGizmo_DataContextChanged;
      PipeControlPoint.DragStarted -= PipeControlElement_DragStarted;
      PipeControlPoint.PositionChanged -= PipeControlPoint_PositionChanged;
      PipeControlPoint.Fixed -= PipeControlPoint_Fixed;
      PipeControlSegment.DragStarted -= PipeControlElement_DragStarted;
      PipeControlSegment.PositionChanged -= PipeControlSegment_PositionChanged;
      PipeControlSegment.Fixed -= PipeControlSegment_Fixed;
      PipeControlSegment.Removed -= PipeControlSegment_Removed;
      PipeControlSegment.AddClicked -= PipeControlSegment_AddClicked;
    }

    public List<PipeControlPointViewModel> Vertices
    {
      get { return _vertices; }
      set
      {
        _vertices = value;
        OnPropertyChanged(nameof(Vertices));
      }
    }

    public List<PipeControlSegmentViewModel> Segments
    {
      get { return _segments; }
      set
      {
        _segments = value;
        OnPropertyChanged(nameof(Segments));
      }
    }

    /// <summary>
    /// Any assignment rebuilds the handles, even with an unchanged value, because the handle source
    /// depends on the mode.
    /// </summary>
    public ConnectorEditMode EditMode
    {
      get { return _editMode; }
      set
      {
        _editMode = value;
        OnPropertyChanged(nameof(EditMode));
        InitControlPoints();
      }
    }

    public ICommand CloseCommand { get; private set; }
    #endregion ----------------------------------------------------------------

    #region Private Methods----------------------------------------------------
    private void InitControlPoints()
    {
      // Restores the full opacity that PipeControlElement_DragStarted lowered to 0.2.
      VerticesLayer.Opacity = 1;
      SegmentsLayer.Opacity = 1;

      if (DataContext is PlotConnector pc)
      {
        var vertVM = new List<PipeControlPointViewModel>();
        var segsVM = new List<PipeControlSegmentViewModel>();
        PipeControlPointViewModel prevVM = null;
        if (EditMode == ConnectorEditMode.Add)
        {
          // With more than three path points the first and last get no handle: 5 points give
          // handles for indices 1 to 3 and two segments, while 3 points give all three handles.
          int end = pc.PathVertices.Count;
          int start = 0;
          if (pc.PathVertices.Count > 3)
          {
            end = pc.PathVertices.Count - 1;
            start = 1;
          }
          for (int i = start; i < end; i++)
          {
            Point p = pc.PathVertices[i];
            // Index keeps the position in the source list, so in trimmed Add mode the first handle
            // has Index 1.
            var curVM = new PipeControlPointViewModel(p) { Index = i, EditMode = EditMode };
            vertVM.Add(curVM);
            if(prevVM != null) segsVM.Add(new PipeControlSegmentViewModel(prevVM, curVM) { EditMode = EditMode });
            prevVM = curVM;
          }
        }
        else if (pc.UserVertices.Count > 0)
        {
          // In a non-Add mode with no user vertices, both lists end up empty rather than null.
          for (int i = 0; i < pc.UserVertices.Count; i++)
          {
            var curVM = new PipeControlPointViewModel(pc.UserVertices[i]) { Index = i, EditMode = EditMode };
            vertVM.Add(curVM);
            if (prevVM != null) segsVM.Add(new PipeControlSegmentViewModel(prevVM, curVM) { EditMode = EditMode });
            prevVM = curVM;
          }
        }
        Vertices = vertVM;
        Segments = segsVM;
      }
      else
      {
        // The lists are null only when the context is not a PlotConnector.
        Vertices = null;
        Segments = null;
      }
    }
    #endregion ----------------------------------------------------------------

    #region Event Handling methods --------------------------------------------
    private void EditPathGizmo_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      InitControlPoints();
    }

    /// <summary>
    /// Any point or segment drag dims both layers until the next InitControlPoints.
    /// </summary>
    private void PipeControlElement_DragStarted(object sender, EventArgs e)
    {
      VerticesLayer.Opacity = 0.2;
      SegmentsLayer.Opacity = 0.2;
    }

    /// <summary>
    /// Moves the dragged point's two neighbours so the segments to them stay horizontal or
    /// vertical, then feeds all handle positions to the connector as a live preview.
    /// </summary>
    private void PipeControlPoint_PositionChanged(object sender, EventArgs e)
    {
      if (DataContext is PlotConnector pc)
      {
        if (sender is PipeControlPointViewModel drag)
        {
          int idx = Vertices.IndexOf(drag);
          if (idx == -1) return;

          // Neighbour moves are collected first and applied only after both sides pass, so a
          // rejection on the next side leaves the previous neighbour unchanged.
          Tuple<PipeControlPointViewModel, Point> updPrevVertex = null;
          Tuple<PipeControlPointViewModel, Point> updNextVertex = null;
          if (idx > 0)
          {
            PipeControlPointViewModel prevVertex = Vertices[idx - 1];
            // Old positions decide the segment's orientation. Example: prev at (0,0), drag from
            // (10,0) to (12,5); |dx| > |dy| means horizontal, so prev moves to (0,5), keeping its
            // X and taking the new Y.
            Vector d = drag.Position - prevVertex.Position;
            if (Math.Abs(d.X) > Math.Abs(d.Y))
            {
              // When GeometryHelper.IsSameSign rejects the two offsets from the neighbour's X, the
              // handler returns without moving either neighbour or rebuilding the connector.
              if (GeometryHelper.IsSameSign(
                prevVertex.NewPosition.X - drag.NewPosition.X,
                prevVertex.NewPosition.X - drag.Position.X)) updPrevVertex = new Tuple<PipeControlPointViewModel, Point>(
                prevVertex,
                new Point(prevVertex.NewPosition.X, drag.NewPosition.Y));
              else return;
            }
            else
            {
              if (GeometryHelper.IsSameSign(
                prevVertex.NewPosition.Y - drag.NewPosition.Y,
                prevVertex.NewPosition.Y - drag.Position.Y)) updPrevVertex = new Tuple<PipeControlPointViewModel, Point>(
                prevVertex,
                new Point(drag.NewPosition.X, prevVertex.NewPosition.Y));
              else return;
            }
          }
          // Same test against the following handle, using the segment from the dragged point to
          // it.
          if (idx < Vertices.Count - 1)
          {
            PipeControlPointViewModel nextVertex = Vertices[idx + 1];
            Vector d = drag.Position - nextVertex.Position;
            if (Math.Abs(d.X) > Math.Abs(d.Y))
            {
              if (GeometryHelper.IsSameSign(
                nextVertex.NewPosition.X - drag.NewPosition.X,
                nextVertex.NewPosition.X - drag.Position.X)) updNextVertex = new Tuple<PipeControlPointViewModel, Point>(
                nextVertex,
                new Point(nextVertex.NewPosition.X, drag.NewPosition.Y));
              else return;
            }
            else
            {
              if (GeometryHelper.IsSameSign(
                nextVertex.NewPosition.Y - drag.NewPosition.Y,
                nextVertex.NewPosition.Y - drag.Position.Y)) updNextVertex = new Tuple<PipeControlPointViewModel, Point>(
                nextVertex,
                new Point(drag.NewPosition.X, nextVertex.NewPosition.Y));
              else return;
            }
          }
          if(updPrevVertex != null) updPrevVertex.Item1.NewPosition = updPrevVertex.Item2;
          if(updNextVertex != null) updNextVertex.Item1.NewPosition = updNextVertex.Item2;

          // All handles' NewPosition values become the user vertices; no straightening happens
          // until the drag is fixed.
          var points = Vertices.Select(v => v.NewPosition).ToList();
          pc.UserVertices = points;
          pc.ConstructConnector(true);
        }
      }
    }

    /// <summary>
    /// Commits a point drag: straightens the stored user vertices, rebuilds the connector, rebuilds
    /// the handles to match, and marks the plan changed.
    /// </summary>
    private void PipeControlPoint_Fixed(object sender, EventArgs e)
    {
      if (DataContext is PlotConnector pc)
      {
        PlotConnector.StraightenPoints(pc.UserVertices);
        pc.ConstructConnector(true);
        InitControlPoints();
        PlanManager.Instance.IsChangedPlan = true;
      }
    }

    /// <summary>
    /// A segment drag only checks that both endpoints are still handles; it previews with
    /// PreviewStraightenPoints and leaves the plan flag to PipeControlSegment_Fixed.
    /// </summary>
    private void PipeControlSegment_PositionChanged(object sender, EventArgs e)
    {
      if (DataContext is PlotConnector pc)
      {
        if (sender is PipeControlSegmentViewModel drag)
        {
          int sidx = Vertices.IndexOf(drag.Start);
          int eidx = Vertices.IndexOf(drag.End);
          if (sidx == -1 || eidx == -1) return;

          var points = Vertices.Select(v => v.NewPosition).ToList();
          PlotConnector.PreviewStraightenPoints(points);
          pc.UserVertices = points;
          pc.ConstructConnector(true);
        }
      }
    }

    /// <summary>
    /// Same commit sequence as PipeControlPoint_Fixed, triggered by the end of a segment drag.
    /// </summary>
    private void PipeControlSegment_Fixed(object sender, EventArgs e)
    {
      if (DataContext is PlotConnector pc)
      {
        PlotConnector.StraightenPoints(pc.UserVertices);
        pc.ConstructConnector(true);
        InitControlPoints();
        PlanManager.Instance.IsChangedPlan = true;
      }
    }

    /// <summary>
    /// Deletes a segment by collapsing its surrounding run of vertices into one corner, or, near
    /// either end of the path, drops all user vertices.
    /// </summary>
    private void PipeControlSegment_Removed(object sender, EventArgs e)
    {
      if (DataContext is PlotConnector pc)
      {
        if (sender is PipeControlSegmentViewModel seg)
        {
          int idx = Segments.IndexOf(seg);
          if (idx > -1)
          {
            // Only segments with at least two segments on each side qualify: with 7 segments,
            // indices 2 to 4.
            if (idx > 1 && idx < Segments.Count - 2)
            {
              int sidx = Vertices.IndexOf(seg.Start);
              int eidx = Vertices.IndexOf(seg.End);

              // If the endpoints fail this range check nothing is edited, yet the handles are
              // still rebuilt and the plan still flagged below.
              if (sidx > 1 && eidx > 2 && sidx < Vertices.Count - 3 && eidx < Vertices.Count - 2)
              {
                // Removes four handles starting just before the start point. Example with 10
                // handles and the segment 4 to 5: indices 3 to 6 go, old index 7 becomes 3, p1 is
                // index 2 and p2 is index 3, and the new corner goes in at 3, leaving 7 handles.
                for (int i = 0; i < 4; i++) Vertices.RemoveAt(sidx - 1);
                PipeControlPointViewModel p1 = Vertices[sidx - 2];
                PipeControlPointViewModel p2 = Vertices[sidx - 1];
                Vector d = p2.NewPosition - p1.NewPosition;
                if (Math.Abs(d.X) > Math.Abs(d.Y))
                {
                  // The corner takes p2's X and p1's Y, joining p1 and p2 with one horizontal and
                  // one vertical leg.
                  Vertices.Insert(sidx - 1, new PipeControlPointViewModel(new Point(p2.NewPosition.X, p1.NewPosition.Y)));
                }
                else
                {
                  Vertices.Insert(sidx - 1, new PipeControlPointViewModel(new Point(p2.NewPosition.X, p1.NewPosition.Y)));
                }

                //straighten the points
                var points2 = Vertices.Select(v => v.NewPosition).ToList();
                PlotConnector.StraightenPoints(points2);
                pc.UserVertices = points2;
                pc.ConstructConnector(true);
              }
            }
            else
            {
              // An empty list makes the connector rebuild with no user bend points.
              pc.UserVertices = new List<Point>();
              pc.ConstructConnector(true);
            }
          }
          // Runs after every removal attempt, so the handles always reflect the connector's
          // current user vertices.
          InitControlPoints();
          PlanManager.Instance.IsChangedPlan = true;
        }
      }
    }

    /// <summary>
    /// Cuts a rectangular jog into the clicked segment by inserting four points before its end
    /// handle.
    /// </summary>
    private void PipeControlSegment_AddClicked(object sender, EventArgs e)
    {
      if (DataContext is PlotConnector pc)
      {
        if (sender is PipeControlSegmentViewModel seg)
        {
          if(Vertices == null) return;
          PipeControlPointViewModel s = seg.Start;
          PipeControlPointViewModel end = seg.End;
          int eidx = Vertices.IndexOf(end);
          if (eidx == -1) return;

          var points = Vertices.Select(v => v.NewPosition).ToList();
          Vector d = end.NewPosition - s.NewPosition;
          Vector dn = d;
          dn.Normalize();
          // Example: start (0,0), end (100,0) gives length 100 and direction (1,0); the points are
          // (40,0), then 10 units along the orthogonal, then 20 units further along, then (60,0)
          // back on the line.
          Point p1 = new Point(s.NewPosition.X + 0.4 * d.Length * dn.X, s.NewPosition.Y + 0.4 * d.Length * dn.Y);
          points.Insert(eidx, p1);

          // The jog side follows VectorHelper.GetOrthogonalVector, and its depth is fixed at 10
          // units.
          Vector dno = VectorHelper.GetOrthogonalVector(dn);
          Point p2 = new Point(p1.X + 10 * dno.X, p1.Y + 10 * dno.Y);
          points.Insert(eidx + 1, p2);

          points.Insert(eidx + 2, new Point(p2.X + 0.2 * d.Length * dn.X, p2.Y + 0.2 * d.Length * dn.Y));
          points.Insert(eidx + 3, new Point(s.NewPosition.X + 0.6 * d.Length * dn.X, s.NewPosition.Y + 0.6 * d.Length * dn.Y));

          //straighten the points
          PlotConnector.StraightenPoints(points);
          pc.UserVertices = points;
          pc.ConstructConnector(true);
          // Leaving Add mode runs InitControlPoints through the EditMode setter, so the handles
          // are rebuilt from the new UserVertices.
          EditMode = ConnectorEditMode.Default;
          PlanManager.Instance.IsChangedPlan = true;
        }
      }
    }


    #endregion ----------------------------------------------------------------

    #region INotifyPropertyChanged Members ------------------------------------
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The property setters pass nameof explicitly, so CallerMemberName is only a default.
    /// </summary>
    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion ----------------------------------------------------------------

    /// <summary>
    /// Reverses the constructor's toolbar steps; event handlers are detached separately on
    /// Unloaded.
    /// </summary>
    public void Cleanup()
    {
      WindowMain win = WindowMain.Instance;
      win.toolBarEditConnector.DataContext = null;
      win.SetDefaultToolBar();
    }

    private void CloseRequested(object obj)
    {
      // Bound as CloseCommand; the gizmo closes by making ToolPointer the current tool.
      PlanManager.Instance.SetCurrentTool<ToolPointer>();
    }
  }
}
