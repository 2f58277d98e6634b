/*
 * Places a new indoor unit. On the first floor entry it builds a PlotElementIndoorUnit from
 * ToolOptions in the current cooling cycle. ToolOptions may be null here when it is not an
 * IndoorUnitData. The new element is placed 10 units up and left of the cursor, added
 * semi-transparent with its port buttons hidden, and put in DRAG mode. Later entries only make it
 * visible again.
 */
using Misaro.Core;
using Misaro.Data;
using Misaro.Input;
using Misaro.Plot;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Misaro.Tools
{
    internal class ToolDevice : ToolCreateElement
    {
        #region Constructor
        public ToolDevice()
        {
            ToolType = MisaroToolType.INDOOR_UNIT;
        }
        #endregion

        #region On Floor Enter
        public override void OnFloorEnter(Floor floor, MouseEventArgs e)
        {
            if (_pElm == null)
            {
                //
                // Create new plot-element
                //
                var pos = e.GetPosition(floor);
                IndoorUnitData iu = ToolOptions as IndoorUnitData;
                _pElm = new PlotElementIndoorUnit(iu, CoolingCycle.CurrentCycle, new Point(pos.X - 10, pos.Y - 10));
                // An adapter gets its first foreign unit as the adapted unit, or null if it has
                // none.
                if (iu != null && iu.IsAdapter)
                {
                    ((PlotElementIndoorUnit)_pElm).AdaptedUnit = iu.ForeignUnits.FirstOrDefault();
                }
                floor.AddPlotElement(_pElm);

                //
                // Go to drag-mode
                //
                _pElm.Opacity = 0.5;
                _pElm.HidePortButtons();
                _pElm.Loaded += _pElm_Loaded;
                _mouseMode = MouseMode.DRAG;
            }

            _pElm.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The handler detaches itself, so the grab point is recentered only once per element.
        /// </summary>
        private void _pElm_Loaded(object sender, RoutedEventArgs e) //update the mouse position in the element once the ActualWidth is available
        {
            PlotElement el = sender as PlotElement;
            if (el != null)
            {
                el.Loaded -= new RoutedEventHandler(_pElm_Loaded);
            }

            OnElementLoaded();
        }
        #endregion
    }
}
