/*
 * Places external sub-connector elements on a floor and pairs them through SubConnector objects.
 * Placing an element runs CreateSubConnectorSet. That call either starts a new SubConnector with
 * the element as its first end, or attaches the element as the second end of the SubConnector it
 * was built with. It then updates the main window's sub-connector buttons to match. Every
 * SubConnector handled here is registered once in a static list shared by all tool instances, and
 * its ConnectionChanged event drives teardown or reopening of the pair.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Misaro.Core;
using Misaro.Plot;

namespace Misaro.Tools
{
    class ToolExternalSubConnector : ToolCreateElement
    {
        /// <summary>
        /// Shared by all instances of the tool; it keeps the handler from being attached to the
        /// same SubConnector's ConnectionChanged more than once.
        /// </summary>
        private static List<SubConnector> _connectors = new List<SubConnector>();

        public ToolExternalSubConnector()
        {
            this.ToolType = MisaroToolType.EXTERNAL_SUB_CONNECTOR;
        }

        /// <summary>
        /// Links two existing elements directly through ConnectTo and starts watching the resulting
        /// SubConnector; nothing happens unless both arguments are non-null.
        /// </summary>
        public static void CreateSubConnectorSet(PlotElementExternalSubConnector pElmStartConnector, PlotElementExternalSubConnector pElmTargetConnector)
        {
            if (pElmStartConnector != null && pElmTargetConnector != null)
            {
                SubConnector sub = pElmStartConnector.ConnectTo(pElmTargetConnector);
                AddSubConnectorChangeListener(sub);
            }
        }

        /// <summary>
        /// Runs after an element is placed, and again when a pair loses its second end.
        /// </summary>
        public static void CreateSubConnectorSet(PlotElementExternalSubConnector pElm)
        {
            if (pElm != null)
            {
                // A fresh element starts its own SubConnector as its first end, and a window
                // button is added for it.
                if (pElm.SubConnection == null)
                {
                    pElm.SubConnection = new SubConnector(pElm);
                    WindowMain.Instance.AddExternalSubConnectorButton(pElm);
                }
                else
                {
                    // The element is already the first end, as when its partner was removed, so
                    // its button is added back.
                    if (pElm.SubConnection.TargetConnectorElement1 == pElm)
                    {
                        WindowMain.Instance.AddExternalSubConnectorButton(pElm);
                    }
                    else
                    {
                        // Otherwise the element completes an existing pair as the second end, so
                        // the first end's button is taken away.
                        pElm.SubConnection.TargetConnectorElement2 = pElm;
                        WindowMain.Instance.RemoveExternalSubConnectorButton(pElm.SubConnection.TargetConnectorElement1);
                    }
                }

                // Runs in every branch; repeated registrations are ignored by the Contains check
                // in AddSubConnectorChangeListener.
                AddSubConnectorChangeListener(pElm.SubConnection);
            }
        }

        private static void AddSubConnectorChangeListener(SubConnector subConnector)
        {
            if (!_connectors.Contains(subConnector))
            {
                _connectors.Add(subConnector);
                subConnector.ConnectionChanged += SubConnection_ConnectionChanged;
            }
        }

        private static void SubConnection_ConnectionChanged(object sender, SubConnectorEventArgs e)
        {
            SubConnector sc = sender as SubConnector;
            if (sc != null)
            {
                // With no first end the pair is dissolved: stop listening, forget it, delete any
                // second-end element from its floor, and drop the button of the event's start
                // element.
                if (sc.TargetConnectorElement1 == null)
                {
                    sc.ConnectionChanged -= SubConnection_ConnectionChanged;
                    _connectors.Remove(sc);
                    if (sc.TargetConnectorElement2 != null)
                    {
                        sc.TargetConnectorElement2.ParentFloor.RemovePlotElement(sc.TargetConnectorElement2);
                    }
                    WindowMain.Instance.RemoveExternalSubConnectorButton(e.StartConnectorElement);
                }
                else if (sc.TargetConnectorElement2 == null)
                {
                    // Only the second end is gone, so the first end goes back through
                    // CreateSubConnectorSet, which takes the TargetConnectorElement1 branch and
                    // restores its button.
                    CreateSubConnectorSet(sc.TargetConnectorElement1);
                }
            }
        }

        protected override void OnElementPlacedOverride()
        {
            base.OnElementPlacedOverride();
            CreateSubConnectorSet(_pElm as PlotElementExternalSubConnector);
        }

        public override void OnFloorEnter(Floor floor, MouseEventArgs e)
        {
            if (_pElm == null)
            {
                PlotElementExternalSubConnector options = this.ToolOptions as PlotElementExternalSubConnector;
                Point pos = e.GetPosition(floor);

                // When ToolOptions holds an existing sub-connector element, the new element is
                // built on that element's SubConnection, so placing it completes that pair.
                _pElm = options == null ? new PlotElementExternalSubConnector() : new PlotElementExternalSubConnector(options.SubConnection);
                // The preview sits 10 units up and left of the cursor, at half opacity, until it
                // is placed.
                _pElm.X = pos.X - 10;
                _pElm.Y = pos.Y - 10;
                floor.AddPlotElement(_pElm);
                _pElm.Opacity = 0.5;
                _pElm.HidePortButtons();

                _pElm.Loaded += new RoutedEventHandler(_pElm_Loaded);
                _mouseMode = MouseMode.DRAG;
            }
            _pElm.Visibility = Visibility.Visible;
        }

        private void _pElm_Loaded(object sender, RoutedEventArgs e)
        {
            PlotElement pElm = sender as PlotElement;
            if (pElm != null)
            {
                // Detaching on the first Loaded event limits OnElementLoaded to one call per
                // created element.
                pElm.Loaded -= new RoutedEventHandler(_pElm_Loaded);
            }
            OnElementLoaded();
        }
    }
}
