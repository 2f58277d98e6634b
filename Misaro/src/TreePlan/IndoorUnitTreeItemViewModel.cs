/*
 * Presents an indoor-unit plot element as a fixed-size plan tree item with no side port, no text
 * and its own selection style, named from the element's dashed full name.
 */
using Misaro.Plot;
using System.Windows;

namespace Misaro.TreePlan
{
    public class IndoorUnitTreeItemViewModel : PlanTreeItemViewModelBase
    {
        public IndoorUnitTreeItemViewModel(PlotElementIndoorUnit peIndoor) : base(peIndoor) 
        {
            ContentWidth = 270;
            Width = 270;
            ContentHeight = 55;
            Height = 60 + 25;
        }

        public PlotElementIndoorUnit PlotElementIndoorUnit => PlotElement as PlotElementIndoorUnit;

        public override bool HasSidePort => false;

        public override bool ShowText => false;

        public override bool HasCustomSelectionStyle => true;

        public string ImageSource => "PLFY_VCM - E2.png";

        protected override string GetName()
        {
            PlotElementIndoorUnit piu = PlotElementIndoorUnit;
            // With an adapted unit the name reads as the dashed full name followed by the unit's
            // short name in brackets; without one it is the dashed full name alone, and a
            // non-indoor element gives an empty string.
            if (piu != null)
            {
                var iiu = piu.AdaptedUnit;
                if (iiu != null)
                    return $"{piu.FullNameWithDashes} ({iiu.ShortName})";
                else
                    return PlotElementIndoorUnit?.FullNameWithDashes;
            }
            return "";
        }
    }
}
