/*
 * Lets the user place a branch box: on first entering a floor it builds a half-transparent element
 * from BranchBoxData options for the current cycle, adds it near the cursor in drag mode, and
 * reports when it has loaded.
 */
using Misaro.Core;
using Misaro.Data;
using Misaro.Plot;
using System.Windows;
using System.Windows.Input;


namespace Misaro.Tools
{
    internal class ToolBranchBox : ToolCreateElement
    {


        public ToolBranchBox()
        {
            ToolType = MisaroToolType.BRANCH_BOX;
        }

        public override void OnFloorEnter(Floor floor, MouseEventArgs e)
        {
            // Only the first entry creates the element; later entries just make the existing one
            // visible again.
            if (_pElm == null)
            {
                Point p = e.GetPosition(floor);
                BranchBoxData bd = ToolOptions as BranchBoxData;
                if (bd != null)
                {
                    _pElm = new PlotElementBranchBox(CoolingCycle.CurrentCycle, bd);
                }

                // Options that are not BranchBoxData produce no element, so the tool ends.
                if (_pElm == null)
                {
                    EndTool();
                    return;
                }

                _pElm.X = p.X - 10;
                _pElm.Y = p.Y - 10;
                floor.AddPlotElement(_pElm);

                _pElm.Opacity = 0.5;
                _pElm.Loaded += _pElm_Loaded;
                _mouseMode = MouseMode.DRAG;
                floor.Cursor = Cursors.SizeAll;
            }
            _pElm.Visibility = System.Windows.Visibility.Visible;
        }

        private void _pElm_Loaded(object sender, RoutedEventArgs e)
        {
            PlotElement pe = sender as PlotElement;
            if (pe != null)
            {
                // Detaching here keeps later Loaded events from calling OnElementLoaded again.
                pe.Loaded -= _pElm_Loaded;
            }
            OnElementLoaded();
        }

    }
}
