/*
 * Draws the connector lines of a nested plan tree as WPF paths on top of the tree item views.
 * Every constructed view registers itself in a static list. When the view tagged "mainNested"
 * loads, UpdateAllConncetions asks each registered view to draw lines from its own item to its
 * children's items, finding the child views in the shared list by data context. It then draws one
 * extra bracket between two PlotElementMasterHbc items on the main view. Positions come from
 * transforms of each item's ContentVisual to the main window or to an ancestor view, which is why
 * drawing starts from Loaded, once the views are in the visual tree. Pipe diameter labels go into
 * PipeLabels as point and text pairs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Misaro.Annotations;
using Misaro.Plot;
  
namespace Misaro.TreePlan
{
    /// <summary>
    /// Interaction logic for NestedPlanTreeItemsView.xaml
    /// </summary>
    public partial class NestedPlanTreeItemsView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Registry shared by all instances: views are added in the constructor, removed on
        /// Unloaded and emptied by ReInititalize. UpdateConnections searches it to find the view
        /// showing a given child view model.
        /// </summary>
        private static readonly List<NestedPlanTreeItemsView> _all = new List<NestedPlanTreeItemsView>();

        private ObservableCollection<Tuple<Point, string>> _pipeLabels;

        public NestedPlanTreeItemsView()
        {
            // Registration happens before InitializeComponent, so the view is in the list even
            // before its XAML content exists.
            _all.Add(this);
            InitializeComponent();
            PipeLabels = new ObservableCollection<Tuple<Point, string>>();
            Loaded += NestedPlanTreeItemsView_Loaded;
            Unloaded += NestedItemsView_Unloaded;
        }

        /// <summary>
        /// Label positions and texts in this view's coordinates, filled by AddPath and
        /// UpdateAllConncetions; the setter raises PropertyChanged so bindings switch to a replaced
        /// collection.
        /// </summary>
        public ObservableCollection<Tuple<Point, string>> PipeLabels
        {
            get => _pipeLabels;
            set
            {
                _pipeLabels = value;
                OnPropertyChanged();
            }
        }

        private void NestedPlanTreeItemsView_Loaded(object sender, RoutedEventArgs e)
        {
            // Only the view tagged "mainNested" starts the redraw, rather than every nested view
            // as it loads.
            if (Tag is string s && s == "mainNested")
            {
                UpdateAllConncetions();
            }
        }

        private void NestedItemsView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removing the view keeps unloaded views out of later redraws and child lookups.
            if (_all.Contains(this))
                _all.Remove(this);
        }

        public static void UpdateAllConncetions()
        {
            // Each view draws its own child lines first; the bracket below is drawn afterwards on
            // the main view.
            _all.ForEach(v => { v.UpdateConnections(); });
            List<NestedPlanTreeItemsView> subSystems = new List<NestedPlanTreeItemsView>();
            foreach (var v in _all)
            {
                if (v.DataContext is NestedPlanTreeViewModel viewmodel)
                {
                    var treeItem = viewmodel.TreeItem;
                    if (treeItem != null && treeItem.PlotElement is PlotElementMasterHbc)
                    {
                        subSystems.Add(v);
                    }
                }
            }

            // The bracket is drawn only when exactly two views hold a PlotElementMasterHbc item
            // and a main view exists; with one, three or more such views nothing extra is drawn.
            // Both transforms must be a MatrixTransform, otherwise the step is skipped silently.
            if (subSystems.Count == 2)
            {
                var main = _all.FirstOrDefault(v => v.Tag is string s && s == "mainNested");
                if (main != null)
                {
                    var sub1 = subSystems[0];
                    var sub2 = subSystems[1];
                    var sub1viewModel = sub1.DataContext as NestedPlanTreeViewModel;
                    var sub2viewModel = sub2.DataContext as NestedPlanTreeViewModel;
                    if (sub1.PlanItem.ContentVisual.TransformToAncestor(main) is MatrixTransform mtMain)
                    {
                        if (sub2.PlanItem.ContentVisual.TransformToAncestor(main) is MatrixTransform mtSub2)
                        {
                            // mtMain is the transform of sub1's content to the main view, not of
                            // the main view itself. p1 sits 5 below sub1's connector height and p2
                            // sits 5 above sub2's, each at its content's left edge. Example: p1
                            // (100, 50) and p2 (100, 150) give the points (100,50), (90,50),
                            // (90,150), (100,150), a bracket 10 units left of the items, with the
                            // label at (115, 100).
                            Point p1 = new Point(mtMain.Matrix.OffsetX,
                                mtMain.Matrix.OffsetY + sub1viewModel.TreeItem.HorizontalConnectorPointY + 5.0);
                            Point p2 = new Point(mtSub2.Matrix.OffsetX,
                                mtSub2.Matrix.OffsetY + sub2viewModel.TreeItem.HorizontalConnectorPointY - 5.0);
                            var points = new List<Point>
                                {p1, new Point(p1.X - 10.0, p1.Y), new Point(p1.X - 10.0, p2.Y), p2};
                            // A null pipe connector means AddPath adds no diameter label, so the
                            // fixed label text is added on the next line instead.
                            main.AddPath(points, null);
                            main.PipeLabels.Add(
                                new Tuple<Point, string>(new Point(p1.X + 15, p1.Y + 0.5 * (p2.Y - p1.Y)), "(16)"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws one line per child into this view's MainGrid. Nothing is drawn if the data context
        /// is not a NestedPlanTreeViewModel with a TreeItem, or if either transform of the content
        /// is not a MatrixTransform. Children without a registered view, a TreeItem or matrix
        /// transforms are skipped one by one.
        /// </summary>
        public void UpdateConnections()
        {
            if (!(DataContext is NestedPlanTreeViewModel viewModel) || (viewModel.TreeItem == null))
                return;

            if (!(PlanItem.ContentVisual.TransformToAncestor(WindowMain.Instance) is MatrixTransform affParent))
                return;

            if (!(PlanItem.ContentVisual.TransformToAncestor(PlanItem) is MatrixTransform affTree))
                return;

            // Offset of the content inside PlanItem, used as the origin for the parent end of each
            // line.
            var deltaX = affTree.Matrix.OffsetX;
            var deltaY = affTree.Matrix.OffsetY;

            int numPorts = viewModel.TreeItem.NumBottomPorts;
            double offsetBottomPorts = viewModel.TreeItem.BottomPortOffset;

            for (int index = 0; index < viewModel.Children.Count; index++)
            {
                var child = viewModel.Children[index];
                // First registered view whose data context is this child view model. Its content
                // position relative to the main window is compared with affParent's to place the
                // child end of the line.
                var childView = _all.FirstOrDefault(v => v.DataContext == child);
                if (childView != null)
                {
                    if (childView.PlanItem.ContentVisual.TransformToAncestor(WindowMain.Instance) is MatrixTransform
                        affChild)
                    {
                        if (child.TreeItem != null)
                        {
                            if (childView.PlanItem.ContentVisual.TransformToAncestor(childView.PlanItem) is
                                MatrixTransform affChildToChild)
                            {
                                var deltaChildX = affChildToChild.Matrix.OffsetX;
                                var deltaChildY = affChildToChild.Matrix.OffsetY;

                                // Only the first child uses the side port. It gets a straight line
                                // from the parent content's right edge at connector height to the
                                // child content's left edge, whose height also uses the parent's
                                // HorizontalConnectorPointY.
                                if (viewModel.TreeItem.HasSidePort && index == 0)
                                {
                                    var points = new List<Point>
                                    {
                                        new Point(deltaX + viewModel.TreeItem.ContentWidth,
                                            deltaY + viewModel.TreeItem.HorizontalConnectorPointY),
                                        new Point(
                                            deltaChildX + affChild.Matrix.OffsetX -
                                            affParent.Matrix.OffsetX,
                                            deltaChildY + affChild.Matrix.OffsetY - affParent.Matrix.OffsetY +
                                            viewModel.TreeItem.HorizontalConnectorPointY
                                        )
                                    };
                                    AddPath(points, child.PipeConnector);
                                }
                                else
                                {
                                    // Other children hang from a bottom port: port p lies at
                                    // deltaX + (p + 1) * BottomPortOffset, so port 1 with offset
                                    // 30 and deltaX 0 gives x 60. The line drops from the
                                    // content's bottom edge to the child's connector height and
                                    // then runs across to the child's left edge.
                                    var port = viewModel.TreeItem.GetPortIndex(child.TreeItem);
                                    double offsetBottomPort = deltaX + (port + 1) * offsetBottomPorts;
                                    var points = new List<Point>
                                    {
                                        new Point(offsetBottomPort, deltaY + viewModel.TreeItem.ContentHeight),
                                        new Point(offsetBottomPort,
                                            affChild.Matrix.OffsetY - affParent.Matrix.OffsetY +
                                            viewModel.TreeItem.HorizontalConnectorPointY + deltaChildY),
                                        new Point(
                                            deltaChildX + affChild.Matrix.OffsetX -
                                            affParent.Matrix.OffsetX,
                                            affChild.Matrix.OffsetY - affParent.Matrix.OffsetY +
                                            viewModel.TreeItem.HorizontalConnectorPointY + deltaChildY
                                        )
                                    };
                                    AddPath(points, child.PipeConnector);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a polyline through the points, in order, to MainGrid; points must not be empty
        /// because points[0] is the start. With a pipe connector and at least two points, the
        /// diameter text in parentheses is placed at the last point, which is the child end.
        /// </summary>
        private void AddPath(IReadOnlyList<Point> points, IPipe pipeConnector)
        {
            var path = new Path
            {
                Stroke = Brushes.Black,
                StrokeThickness = 1
            };
            // Aliased edges keep the 1 pixel lines sharp instead of blurring them with
            // anti-aliasing.
            RenderOptions.SetEdgeMode(path, EdgeMode.Aliased);


            var figure = new PathFigure
            {
                StartPoint = points[0]
            };
            for (int index = 1; index < points.Count; index++)
                figure.Segments.Add(
                    new LineSegment(points[index], true)
                );
            var geoNew = new PathGeometry();
            geoNew.Figures.Add(figure);
            path.Data = geoNew;

            MainGrid.Children.Add(path);
            if (pipeConnector != null && points.Count > 1)
            {
                // add text to path
                var center = points[points.Count - 1];
                var text = "(" + pipeConnector.GetFormattedDiameterText() + ")";
                PipeLabels.Add(new Tuple<Point, string>(center, text));
                if (pipeConnector is PlotConnector connector)
                {
                    if (connector.DependantConnections.Any())
                    {
                        // Each dependant connection that IsParallelConnection reports as parallel
                        // adds another copy of the label 15 units below the end point, and all
                        // such copies share that one position.
                        foreach (var c in connector.DependantConnections)
                        {
                            if (connector.IsParallelConnection(c))
                            {
                                PipeLabels.Add(new Tuple<Point, string>(center + new Vector(0, 15), text));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empties the registry without touching the views themselves; views constructed afterwards
        /// register again.
        /// </summary>
        public static void ReInititalize()
        {
            _all.Clear();
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
