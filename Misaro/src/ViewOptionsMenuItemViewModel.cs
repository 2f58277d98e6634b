/*
 * Menu item that toggles one view option in PlanManager, reading the current state at construction
 * and updating its check mark when PlanManager raises ViewOptionChanged for this option.
 */
using Misaro.Core;
using System;

namespace Misaro
{
    public class ViewOptionsMenuItemViewModel : MainMenuItemViewModel
    {
        readonly ViewOption _viewOption;

        public ViewOptionsMenuItemViewModel(ViewOption viewOption)
            : base()
        {
            _viewOption = viewOption;
            Header = Properties.Resources.ResourceManager.GetString("Translation_" + viewOption.ToString());
            IsChecked = PlanManager.Instance.IsActiveViewOption(viewOption);
            PlanManager.Instance.ViewOptionChanged += new EventHandler<EventArgs>(PlanManager_ViewOptionChanged);
        }

        private void PlanManager_ViewOptionChanged(object sender, EventArgs e)
        {
            // The changed option arrives as sender; other options are ignored.
            if (sender is ViewOption)
            {
                var viewOption = (ViewOption)sender;
                if (viewOption == this._viewOption)
                {
                    IsChecked = PlanManager.Instance.IsActiveViewOption(viewOption);
                }
            }
        }
        protected override void OnExecuted()
        {
            PlanManager.Instance.ToggleViewOption(_viewOption);
            base.OnExecuted();
        }

        protected override void CleanupOverride()
        {
            // A new delegate over the same instance and method compares equal, so this removes the
            // constructor's handler.
            PlanManager.Instance.ViewOptionChanged -= new EventHandler<EventArgs>(PlanManager_ViewOptionChanged);
            base.CleanupOverride();
        }
    }
}
