/*
 * On the first mouse entry onto a floor, builds a half-transparent hydro unit element from the
 * tool options, adds it to the floor and starts dragging. Later entries only make that element
 * visible again. When the element loads, its handler detaches itself and calls OnElementLoaded.
 */
using System.Windows;
using System.Windows.Input;
using Misaro.Core;
using Misaro.Data;
using Misaro.Plot;

namespace Misaro.Tools
{
    class ToolHydroUnit : ToolCreateElement
    {
        public ToolHydroUnit()
        {
            ToolType = MisaroToolType.HYDRO_UNIT;
        }

        public override void OnFloorEnter(Floor floor, MouseEventArgs e)
        {
            if (_pElm == null)
            {
                Point p = e.GetPosition(floor);

                HydroUnitData huD = ToolOptions as HydroUnitData;
                if (huD != null)
                {
                    _pElm = new PlotElementHydroUnit(CoolingCycle.CurrentCycle, huD);
                }

                // Hmmm. Something went wrong
                //
                if (_pElm == null)
                {
                    // Without HydroUnitData options the tool ends here and _pElm stays null.
                    EndTool();
                    return;
                }

                // The element is offset by 10 from the cursor: a cursor at (100,50) puts it at
                // (90,40).
                _pElm.X = p.X - 10;
                _pElm.Y = p.Y - 10;

                floor.AddPlotElement(_pElm);

                _pElm.Opacity = 0.5;
                _pElm.Loaded += _pElm_Loaded;

                _mouseMode = MouseMode.DRAG;
                floor.Cursor = Cursors.SizeAll;
            }
            
            _pElm.Visibility = Visibility.Visible;
        }

        private void _pElm_Loaded(object sender, RoutedEventArgs e)
        {
            PlotElement pElm = sender as PlotElement;
            if (pElm != null)
            {
                // Unsubscribing here makes OnElementLoaded run only once, even if Loaded is raised
                // again.
                pElm.Loaded -= _pElm_Loaded;
            }

            OnElementLoaded();
        }
    }
}
