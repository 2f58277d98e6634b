/*
 * Places a multi T-piece element. On the first entry into a floor it creates a half-opaque preview
 * from the MultiTPieceData in ToolOptions, or from MultiTPieceData.Empty when none is set, then
 * switches to drag mode with a move cursor.
 */
using System.Windows;
using System.Windows.Input;
using Misaro.Core;
using Misaro.Data;
using Misaro.Plot;

namespace Misaro.Tools
{
    class ToolMultiTPiece : ToolCreateElement
    {
        public ToolMultiTPiece()
            : base()
        {
            this.ToolType = MisaroToolType.MULTI_TPIECE;
        }

        public override void OnFloorEnter(Floor floor, MouseEventArgs e)
        {
            if (_pElm == null)
            {
                Point pos = e.GetPosition(floor);
                MultiTPieceData options = this.ToolOptions as MultiTPieceData;
                // Any other ToolOptions type falls back to the empty data instead of failing.
                if (options != null)
                {
                    _pElm = new PlotElementMultiTPiece(options);
                }
                else
                {
                    _pElm = new PlotElementMultiTPiece(MultiTPieceData.Empty);
                }
                _pElm.X = pos.X - 10;
                _pElm.Y = pos.Y - 10;

                floor.AddPlotElement(_pElm);
                _pElm.Opacity = 0.5;

                // The handler removes itself on the first Loaded event before calling
                // OnElementLoaded.
                _pElm.Loaded += new RoutedEventHandler(_pElm_Loaded);
                _mouseMode = MouseMode.DRAG;
                floor.Cursor = System.Windows.Input.Cursors.SizeAll;
            }
            // Re-entering the floor while a preview already exists only makes that preview visible
            // again.
            _pElm.Visibility = Visibility.Visible;
        }

        private void _pElm_Loaded(object sender, RoutedEventArgs e)
        {
            PlotElement pElm = sender as PlotElement;
            if (pElm != null)
            {
                pElm.Loaded -= new RoutedEventHandler(_pElm_Loaded);
            }
            OnElementLoaded();
        }
    }
}
