/*
 * Places an external connector for the current cooling cycle and shows a placement gizmo while it
 * is being dragged. The connector's number is the count of same-cycle connectors already on the
 * floor plus one. When it is placed, the connector snaps onto a counterpart with the same
 * PairingId on the nearest earlier or later floor, choosing the closer of the two. The gizmos on
 * its floor are then removed. A static dragging handler also adds or removes gizmos whenever an
 * existing external connector is moved.
 */
using Misaro.Core;
using Misaro.Plot;
using Misaro.Tools.Controls;
using Misaro.Tracing;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Misaro.Tools
{
    internal class ToolExternalConnector : ToolCreateElement
    {
        #region Constructor
        public ToolExternalConnector()
        {
            ToolType = MisaroToolType.EXTERNAL_CONNECTOR;

            // Every constructed instance adds its own handler to the static event, so it reacts to
            // any external connector drag, not only while this tool is current.
            PlotElement.IsDraggingChanged += this.PlotElement_IsDraggingChanged;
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
                var cc = CoolingCycle.CurrentCycle;
                if (cc != null)
                {
                    // Only connectors of the same cycle on this floor are counted. For example,
                    // two existing ones give the new connector the number 3.
                    _pElm = new PlotElementExternalConnector(floor.PlotElementsAll.OfType<PlotElementExternalConnector>()
                        .Count(ec => ec.Cycle == cc) + 1, cc);
                    _pElm.X = pos.X - 17;
                    _pElm.Y = pos.Y - 17;
                    floor.AddPlotElement(_pElm);

                    //
                    // Go to drag-mode
                    //
                    _pElm.Opacity = 0.5;
                    _pElm.HidePortButtons();
                    _pElm.Loaded += _pElm_Loaded;
                    _mouseMode = MouseMode.DRAG;

                    CreateGizmo(floor, _pElm as PlotElementExternalConnector);
                }
            }
            // With no current cycle, _pElm stays null, nothing is shown, and left button up only
            // ends the tool.
            if (_pElm != null)
            {
                _pElm.Visibility = Visibility.Visible;
            }
        }
        #endregion

        private void CreateGizmo(Floor floor, PlotElementExternalConnector pe)
        {
            var gizmo = new PlaceExternalConnectorGizmo()
            {
                DataContext = new PlaceExternalConnectorGizmoViewModel(floor, pe)
            };
            floor.GizmoLayer.Children.Add(gizmo);
        }

        protected override void OnElementPlacedOverride()
        {
            base.OnElementPlacedOverride();
            if (_pElm is PlotElementExternalConnector pEx) //snap to closest location on next or previous page
            {
                var floors = PlanManager.Instance.Floors;

                PlotElementExternalConnector nextPagePosition = null;
                PlotElementExternalConnector lastPagePosition = null;

                int idx = floors.IndexOf(pEx.ParentFloor);
                // Scans every earlier floor and keeps the last match, so nextPagePosition holds
                // the counterpart on the closest preceding floor.
                for (int i = 0; i < idx; i++) //check if element has previous pairing comunity
                {
                    var pair = floors[i].GetExternalConnectors(pEx.Cycle).FirstOrDefault(ex => ex.PairingId == pEx.PairingId);
                    if (pair != null)
                    {
                        nextPagePosition = pair;
                    }
                }

                // Scans later floors in order and stops at the first match, which is the closest
                // following floor.
                for (int i = idx + 1; i < floors.Count; i++) //check if element has next pairing comunity
                {
                    lastPagePosition = floors[i].GetExternalConnectors(pEx.Cycle).FirstOrDefault(ex => ex.PairingId == pEx.PairingId);
                    if (lastPagePosition != null)
                    {
                        break;
                    }
                }

                Vector? deltaPos = (nextPagePosition != null) ? (pEx.GetActualPosititon() - nextPagePosition.GetActualPosititon()) : null;
                Vector? deltaPos2 = (lastPagePosition != null) ? (pEx.GetActualPosititon() - lastPagePosition.GetActualPosititon()) : null;

                Vector delta = new();
                if (deltaPos != null)
                {
                    // Picks the shorter offset, with ties going to deltaPos2. For example, offsets
                    // (3,4) of length 5 and (6,8) of length 10 give (3,4), and subtracting it puts
                    // the connector at its counterpart's position. With no counterpart, delta
                    // stays zero and the connector does not move.
                    delta = (deltaPos2 != null) ? (deltaPos.Value.Length < deltaPos2.Value.Length ? deltaPos.Value : deltaPos2.Value) : deltaPos.Value;
                }
                else if (deltaPos2 != null)
                {
                    delta = deltaPos2.Value;
                }

                _pElm.X -= delta.X;
                _pElm.Y -= delta.Y;
            }

            // Removes every gizmo on the element's floor. A null floor is skipped by the loop
            // condition.
            RemoveGizmo(_pElm?.ParentFloor);


            if (showBalloonTip)
            {
                Misaro.Controls.Notifier.ShowMessage(Properties.Resources.Note_ExternalConnectorPlacedTitle, Properties.Resources.Note_ExternalConnectorPlacedText, TracingCategories.Note);
                showBalloonTip = false;
            }
        }
        /// <summary>
        /// Static, so the placement note appears only once per process across all instances.
        /// </summary>
        static bool showBalloonTip = true;

        private static void RemoveGizmo(Floor floor)
        {
            PlaceExternalConnectorGizmo gizmo;
            // Re-queries after each removal instead of removing items from the collection while
            // enumerating it.
            while ((gizmo = floor?.GizmoLayer.Children.OfType<PlaceExternalConnectorGizmo>().FirstOrDefault()) != null)
            {
                floor.GizmoLayer.Children.Remove(gizmo);
            }
        }

        private void _pElm_Loaded(object sender, RoutedEventArgs e) //update the mouse position in the element once the ActualWidth is available
        {
            PlotElement el = sender as PlotElement;
            if (el != null)
            {
                el.Loaded -= new RoutedEventHandler(_pElm_Loaded);
            }

            OnElementLoaded();
        }

        /// <summary>
        /// When a drag starts, a gizmo is added for that connector. When it ends, all gizmos on the
        /// connector's floor are removed. Other senders are ignored.
        /// </summary>
        private void PlotElement_IsDraggingChanged(object sender, System.EventArgs e)   //If currently moveing an ExternalConnector on a floor, show/hide a "Place" tooltip/"Cancel" gizmo.
        {
            if (sender is PlotElementExternalConnector ex)
            {
                if (ex.IsDragging)
                {
                    Floor floor = ex.ParentFloor;
                    var gizmo = new PlaceExternalConnectorGizmo()
                    {
                        DataContext = new PlaceExternalConnectorGizmoViewModel(floor, ex)
                    };
                    floor.GizmoLayer.Children.Add(gizmo);
                }
                else
                {
                    RemoveGizmo(ex.ParentFloor);
                }

            }
        }
    }
}
