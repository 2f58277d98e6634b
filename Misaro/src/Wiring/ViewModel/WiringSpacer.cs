using Misaro.Wiring.ViewModel;

namespace Misaro.Wiring.ViewModel
{
    // Spacer leer fuer weiteren Zeilenumbruch
    class WiringSpacer : WiringElement
    {
        /// <summary>
        /// No plot unit backs a spacer, so the base receives null.
        /// </summary>
        public WiringSpacer()
            : base(null)
        {
        }
    }
}
