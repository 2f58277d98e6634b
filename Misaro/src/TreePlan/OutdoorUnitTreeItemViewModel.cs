/*
 * Presents an outdoor-unit plot element as a plan tree item that, unlike the indoor item, has a
 * side port; its name is the dashed full name, or null when the wrapped element is not an outdoor
 * unit.
 */
using Misaro.Plot;
using System.Windows;

namespace Misaro.TreePlan
{
    public class OutdoorUnitTreeItemViewModel : PlanTreeItemViewModelBase
    {
        public OutdoorUnitTreeItemViewModel(PlotElementOutdoorUnit peOutdoor) : base(peOutdoor)
        {
            Width = 140;
            ContentWidth = 50;
            ContentHeight = 35;
            Height = 60 + 25;
        }

        public PlotElementOutdoorUnit PlotElementOutdoorUnit => PlotElement as PlotElementOutdoorUnit;

        public override bool ShowText => false;
        public override bool HasCustomSelectionStyle => true;

        protected override string GetName()
        {
            return PlotElementOutdoorUnit?.FullNameWithDashes;
        }
        public override bool HasSidePort => true;
    }
}
