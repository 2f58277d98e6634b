/*
 * Branch box wiring elements: an abstract base wraps a branch box plot element and exposes it
 * typed, and two concrete variants add nothing beyond passing it through.
 */
using Misaro.Data;
using Misaro.Plot;

namespace Misaro.Wiring.ViewModel
{
    public abstract class WiringElementBranchBox : WiringElement
    {
        protected WiringElementBranchBox(PlotElementBranchBox branchBox)
            : base(branchBox)
        { }
             
        public PlotElementBranchBox BranchBox
        {
            // The "as" cast gives null whenever the base Unit is not a branch box, including when
            // it is null.
            get { return Unit as PlotElementBranchBox; }
        }
    }

    public class WiringElementBranchBox3 : WiringElementBranchBox
    {

        public WiringElementBranchBox3(PlotElementBranchBox branchBox)
            : base(branchBox)

        { }
    }

    public class WiringElementBranchBox5 : WiringElementBranchBox
    {

        public WiringElementBranchBox5(PlotElementBranchBox branchBox)
            : base(branchBox)

        { }
    }
}
