/*
 * Code-behind for one plan tree item: releasing the left mouse button on an element bound to a
 * tree item view model selects that item's plot element on the current floor, if a floor exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Misaro.Core;

namespace Misaro.TreePlan
{
    /// <summary>
    /// Interaction logic for PlanItemView.xaml
    /// </summary>
    public partial class PlanItemView : UserControl
    {
        public PlanItemView()
        {
            InitializeComponent();
        }

        private void OnTreeItemMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is PlanTreeItemViewModelBase treeItem)
            {
                PlanManager.Instance.CurrentFloor?.SelectPlotElement(treeItem.PlotElement);
            }
        }

    }
}
