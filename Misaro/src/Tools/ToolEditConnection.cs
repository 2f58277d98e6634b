/*
 * Edits the path of one plot connector. Assigning Connector releases the previous one (deselected,
 * listeners removed, path hittable again) and locks the new one while listening on its hit-test
 * path. A click released on that path selects the connector and adds an EditPathGizmo. Leaving the
 * path before selection, or releasing over anything but the connector or a gizmo, switches back to
 * the pointer tool.
 */
using Misaro.Core;
using Misaro.Plot;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shapes;

namespace Misaro.Tools
{
    internal class ToolEditConnection : Tool
    {
        private PlotConnector _connector;
        public ToolEditConnection()
        {
            ToolType = MisaroToolType.EDIT_CONNECTION;
        }

        public PlotConnector Connector
        {
            get { return _connector; }
            set
            {
                if (_connector != null)
                    ReleaseConnector(_connector);
                _connector = value;
                InitConnector();
            }
        }

        public override void OnUnsetCurrent()
        {
            // Re-queries on each pass instead of enumerating, since removing from Children during
            // enumeration would break the enumerator; each gizmo is cleaned up once removed.
            while (true)
            {
                EditPathGizmo gizmo = PlanManager.Instance.CurrentFloor.GizmoLayer.Children.OfType<EditPathGizmo>().FirstOrDefault();
                if (gizmo == null) break;
                PlanManager.Instance.CurrentFloor.GizmoLayer.Children.Remove(gizmo);
                gizmo.Cleanup();
            }

            // Goes through the setter so the current connector is released before the base
            // teardown.
            Connector = null;
            base.OnUnsetCurrent();
        }

        private void InitConnector()
        {
            PlotConnector connector = Connector;
            if (connector != null)
            {
                Path path = connector.ConnectorPath;

                // Listeners and the lock apply only when a drawn path exists; ReleaseConnector
                // checks the same path, so setup and release stay paired.
                if (path != null)
                {
                    AddEventListeners(connector);
                    path.IsHitTestVisible = false; // "lock" the connector
                }
            }
        }

        private void ReleaseConnector(PlotConnector c)
        {
            Path path = c?.ConnectorPath;

            if (path != null)
            {
                c.IsSelected = false;
                RemoveEventListeners(c);
                path.IsHitTestVisible = true;
            }
        }

        private void AddEventListeners(PlotConnector connector)
        {
            Path path = connector?.HitTestPath;

            if (path != null)
            {
                path.MouseLeave += Path_MouseLeave;
                path.MouseLeftButtonUp += Path_MouseLeftButtonUp;
            }
        }

        private void RemoveEventListeners(PlotConnector connector)
        {
            Path path = connector?.HitTestPath;

            if (path != null)
            {
                path.MouseLeave -= Path_MouseLeave;
                path.MouseLeftButtonUp -= Path_MouseLeftButtonUp;
            }
        }

        public override void OnFloorMouseLeftUp(Floor floor, MouseEventArgs e)
        {
            var o = (e.OriginalSource as Path);
            // Check if no connector was clicked while editing path
            if (o == null || o.DataContext != Connector)
            {
                // Releases landing on the gizmo itself keep the tool active.
                if (!(e.Source is EditPathGizmo))
                {
                    PlanManager.Instance.SetCurrentTool<ToolPointer>();
                }
            }
            base.OnFloorMouseLeftUp(floor, e);
        }

        private void Path_MouseLeave(object sender, MouseEventArgs e)
        {
            // Once selected, moving off the path keeps editing.
            if (Connector?.IsSelected ?? false)
                return;
            PlanManager.Instance.SetCurrentTool<ToolPointer>();
        }

        private void Path_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A null connector compares unequal to false, so nothing happens; clicking an already
            // selected connector adds no second gizmo.
            if (Connector?.IsSelected == false)
            {
                Connector.IsSelected = true;

                PlanManager.Instance.CurrentFloor.GizmoLayer.Children.Add(new EditPathGizmo { DataContext = Connector });
            }
        }
    }
}
