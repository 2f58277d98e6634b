/*
 * Hosts the plan tree control and builds the nested view model it displays. The control cleans up
 * the previous view model whenever its DataContext is replaced, and the current one when it
 * unloads. NestedPlanTreeViewModel recursively turns a plot child hierarchy into tree nodes, each
 * holding a tree item, the pipe that links it to its parent, and its child nodes. Cleanup tears
 * that hierarchy down depth-first.
 */
using Misaro.Data;
using Misaro.Dialogs;
using Misaro.Plot;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Misaro.TreePlan
{
    /// <summary>
    /// Interaction logic for PlanTreeView.xaml
    /// </summary>
    public partial class PlanTreeView : UserControl
    {
        public PlanTreeView()
        {
            InitializeComponent();
            DataContextChanged += PlanTreeView_DataContextChanged;
            Unloaded += PlanTreeView_Unloaded;
        }

        private void PlanTreeView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            PlanTreeViewModel oldValue = e.OldValue as PlanTreeViewModel;

            // Only the outgoing view model is cleaned up; the incoming one is left as is.
            if (oldValue != null)
                oldValue.Cleanup();
        }

        private void PlanTreeView_Unloaded(object sender, RoutedEventArgs e)
        {
            PlanTreeViewModel vm = DataContext as PlanTreeViewModel;
            if (vm != null)
                vm.Cleanup();
        }
    }

    public class NestedPlanTreeViewModel
    {
        public PlanTreeItemViewModelBase TreeItem { get; set; }

        public ObservableCollection<NestedPlanTreeViewModel> Children { get; set; }

        public NestedPlanTreeViewModel(PlanTreeItemViewModelBase treeItem)
        {
            Children = new ObservableCollection<NestedPlanTreeViewModel>();
            TreeItem = treeItem;
        }
        
        public static NestedPlanTreeViewModel CreateChild(PlotChild plotChild)
        {
            // Sub-connectors and non-T-piece external connectors get no tree node of their own, so
            // the node built for their first child takes their place, carrying that child's own
            // connector.
            bool switchToChild = plotChild.Element is PlotElementExternalSubConnector ||
                (plotChild.Element is PlotElementExternalConnector && !((PlotElementExternalConnector)plotChild.Element).IsTPiece);
            if (switchToChild)
            {
                // Skip the external connector box and use the child directly
                PlotChild child = plotChild.GetChildren().FirstOrDefault();
                return CreateChild(child);
            }

            // The tree item may be null when the factory has no view model for the element.
            NestedPlanTreeViewModel vm = new NestedPlanTreeViewModel(
                PlanTreeItemFactory.CreateFromPlotElment(plotChild.Element))
                { PipeConnector = plotChild.Connector };
            
            // Add the children in reverse order so we get them left-to-right because they are added from the left
            List<PlotChild> children = plotChild.GetChildren().ToList();

            for (int i = children.Count - 1; i >=0; i--)
            {
                var child = children[i];
                vm.Children.Add(CreateChild(child));
            }
            return vm;
        }
        
        public IPipe PipeConnector { get; set; }

        public void Cleanup()
        {
            foreach (var child in Children)
                child.Cleanup();
            // Each child is cleaned before the list is cleared, so the whole subtree below
            // releases its items and pipes.
            Children.Clear();

            PipeConnector = null;
            TreeItem?.Cleanup();
            TreeItem = null;
        }
    }
}
