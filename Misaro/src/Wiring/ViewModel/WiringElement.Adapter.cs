/*
 * Wiring view model for an indoor unit plot element, with IndoorUnit returning the wrapped unit as
 * that type.
 */
using Misaro.Plot;

namespace Misaro.Wiring.ViewModel
{
    public class WiringElementAdapter : WiringElement
    {
        public WiringElementAdapter(PlotElementIndoorUnit unit)
            :base(unit)
        {
        }

        public PlotElementIndoorUnit IndoorUnit
        {
            get { return Unit as PlotElementIndoorUnit; }
        }
    }
}
