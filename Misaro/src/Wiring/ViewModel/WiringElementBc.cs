/*
 * Wiring view model wrapping a BC plot element, passed unchanged to the base.
 */
using Misaro.Data;
using Misaro.Plot;
using System.Windows;

namespace Misaro.Wiring.ViewModel
{
    public class WiringElementBc : WiringElement
    {
        public WiringElementBc(PlotElementBC bc)
            : base(bc)
        { 
        }
    }
}
