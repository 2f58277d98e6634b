/*
 * Transmission booster wiring element built with no backing plot element, so the base receives
 * null.
 */
using Misaro.Data;
using Misaro.Plot;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Wiring.ViewModel
{
    public class WiringElementTransmissionBooster : WiringElement
    {
        public WiringElementTransmissionBooster()
            : base(null)
        {
        } 
    }
}
