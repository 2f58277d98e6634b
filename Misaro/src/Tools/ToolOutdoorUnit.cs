/*
 * Places an outdoor unit into the current cooling cycle. Placement is refused, with a message and
 * the tool ended, when the cycle already has an outdoor unit. Without OutdoorUnitData in
 * ToolOptions nothing is created. After a unit is placed, a notification is shown only while the
 * static flag is still set.
 */
using System.Windows;
using System.Windows.Input;
using Misaro.Controls;
using Misaro.Core;
using Misaro.Data;
using Misaro.Plot;
using Misaro.Properties;
using Misaro.Tracing;
using BelmeVan.Forms;

namespace Misaro.Tools
{
    class ToolOutdoorUnit : ToolCreateElement
    {
        /// <summary>
        /// Static, so it is shared by all tool instances and stays cleared after the first
        /// placement.
        /// </summary>
        private static bool showBalloonTip = true;

        public ToolOutdoorUnit()
            : base()
        {
            this.ToolType = MisaroToolType.OUTDOOR_UNIT;
        }

        public override void OnFloorEnter(Floor floor, MouseEventArgs e)
        {
            if (_pElm == null)
            {
                // A cycle holds one outdoor unit at most, so the tool ends here instead of
                // creating a preview.
                if (CoolingCycle.CurrentCycle.HasOutdoorUnit)
                {
                    MsgBox.ShowInfo(Resources.Note_OutdoorUnitExistsInCycle);
                    EndTool();
                    return;
                }

                OutdoorUnitData options = this.ToolOptions as OutdoorUnitData;
                if (options == null)
                {
                    // This returns before the Visibility line, so _pElm stays null and the next
                    // floor entry tries again.
                    return;
                }

                Point pos = e.GetPosition(floor);
                // The unit is bound to the current cycle when it is created.
                _pElm = new PlotElementOutdoorUnit(options, CoolingCycle.CurrentCycle, true);
                PlotElementOutdoorUnit pouElm = _pElm as PlotElementOutdoorUnit;
                pouElm.X = pos.X - 10;
                pouElm.Y = pos.Y - 10;
                floor.AddPlotElement(_pElm);
                _pElm.Opacity = 0.5;
                _pElm.HidePortButtons();

                _pElm.Loaded += new RoutedEventHandler(_pElm_Loaded);
                _mouseMode = MouseMode.DRAG;
            }
            _pElm.Visibility = Visibility.Visible;
        }

        protected override void OnElementPlacedOverride()
        {
            base.OnElementPlacedOverride();

            // Only display one message for OUs added in one session.
            if (showBalloonTip)
            {
                Notifier.ShowMessage(
                    Resources.Note_OutdoorUnitPlacedTitle,
                    Resources.Note_OutdoorUnitPlacedText,
                    TracingCategories.Note);

                showBalloonTip = false;
            }
        }

        /// <summary>
        /// Detaches itself so OnElementLoaded runs once per created unit.
        /// </summary>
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
