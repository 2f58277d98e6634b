/*
 * Creates a FitBackgroundImageGizmo on the current floor when the tool becomes current. When the
 * tool is unset it cleans up that gizmo, shows any floor properties dialog stored in
 * PreviousDialog again, and clears that reference.
 */
using Misaro.Core;
using Misaro.Dialogs;
using System.Windows;

namespace Misaro.Tools
{
    public class ToolFitBackgroundImage : Tool
    {
        public FitBackgroundImageGizmo Gizmo { get; set; }

        public FloorPropertiesDialog PreviousDialog { get; set; }

        public override void OnSetCurrent()
        {
            base.OnSetCurrent();

            Floor floor = PlanManager.Instance.CurrentFloor;
            Gizmo = new FitBackgroundImageGizmo(floor);
        }

        public override void OnUnsetCurrent()
        {
            Gizmo.Cleanup();
            base.OnUnsetCurrent();

            if (PreviousDialog != null)
            {
                PreviousDialog.Visibility = Visibility.Visible;
                PreviousDialog = null;
            }
        }

    }
}
