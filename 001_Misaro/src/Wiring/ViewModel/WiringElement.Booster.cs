using Misaro.Converters;
using Misaro.Data;
using Misaro.Plot;
using Misaro.ViewModel;
using Misaro.Wiring.Actions;
using CalvoviaData.Calculation.Elements;
using Misaro.View;
using CalvoviaData.Calc;
using CalvoviaData.Docu.Elements.Elements;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Wiring.ViewModel
{
    public class WiringElementTransmissionBooster : WiringElement
    {
        /// <summary>
        /// Not tied to any plot unit, so the base always receives null here.
        /// </summary>
        public WiringElementTransmissionBooster()
            : base(null)
        {
        } 
    }
}
