/*
 * Code-behind for a remote control panel view that turns mouse, drag-and-drop and keyboard events
 * into actions on the plan. What each event does depends on the tool currently active in
 * PlanManager.Instance. With the pointer tool, clicks mark plan elements as selected, and indoor
 * units can be dragged onto remote control groups. With ToolRC or ToolDeviceRc, hovering
 * highlights a target when the tool can place its data, and a click lets the tool create remote
 * controls. Handlers that change assignments call ReInitializeViewModel so the bound view model
 * rebuilds itself, and the view model is cleaned up when it is replaced as DataContext or when the
 * control unloads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using HPanel = System.Windows.Controls.Panel;
using Misaro.Core;
using Misaro.Data;
using Misaro.Plot;
using Misaro.RemoteControlPanel.ViewModel;
using Misaro.Tools;
using Misaro.Tracing;

namespace Misaro.RemoteControlPanel.View
{
    public partial class RemoteControlPanel2View : UserControl
    {
        /// <summary>
        /// A dependency property holding a brush, so it can be bound. It is set to a translucent
        /// green for the length of an indoor unit drag and back to transparent afterwards.
        /// </summary>
        public static readonly DependencyProperty GroupBackgroundProperty =
            DependencyProperty.Register("GroupBackground", typeof(Brush), typeof(RemoteControlPanel2View),
                new PropertyMetadata(null));

        /// <summary>
        /// Window-relative position of the last indoor unit press. OnIndoorUnitMouseMove compares
        /// the current position against it to decide when the press becomes a drag.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// Set on indoor unit mouse down and cleared on mouse up or on drop. While it is false,
        /// mouse moves never start a drag.
        /// </summary>
        private bool _isDragging;

        public RemoteControlPanel2View()
        {
            InitializeComponent();
            // Starts transparent so nothing appears tinted before the first drag.
            GroupBackground = Brushes.Transparent;
            // DataContextChanged cleans up the outgoing view model, and Unloaded cleans up the
            // current one.
            this.DataContextChanged += RemotePanelDataContextChanged;
            this.Unloaded += RemotePanelUnloaded;
        }

        public Brush GroupBackground
        {
            get { return (Brush) GetValue(GroupBackgroundProperty); }
            set { SetValue(GroupBackgroundProperty, value); }
        }

        /// <summary>
        /// Returns the wrapper carried under the custom format name that OnIndoorUnitMouseMove puts
        /// into its DataObject. Returns null when that format is absent or holds another type.
        /// </summary>
        private static RemoteControlPanelIndoorUnitWrapper GetIndoorDropData(object sender, DragEventArgs e)
        {
            if (e.Data != null && e.Data.GetDataPresent("rcPanelIndoorDragDrop"))
            {
                var indoorUnit = e.Data.GetData("rcPanelIndoorDragDrop") as RemoteControlPanelIndoorUnitWrapper;
                if (indoorUnit != null)
                    return indoorUnit;
            }
            return null;
        }

        /// <summary>
        /// Asks the panel view model to rebuild after an assignment changed. Does nothing when
        /// DataContext is not a RemoteControlPanel2ViewModel.
        /// </summary>
        private void ReInitializeViewModel()
        {
            var vm = DataContext as RemoteControlPanel2ViewModel;
            vm?.ReInitializeAll();
        }

        #region MouseEvents

        #region ControlSystem

        private void OnSystemRcPanelMouseEnter(object sender, MouseEventArgs e)
        {
            // Highlights only while a ToolRC holding RemoteControlSystemData is active and the
            // tool says its current data can be placed, so the highlight marks a valid target.
            if (sender is HPanel panel && PlanManager.Instance.CurrentTool is ToolRC tool)
            {
                if (tool.ToolOptions is RemoteControlSystemData rc)
                {
                    if (tool.CanPlaceCurrentData())
                        HighlightArea(panel);
                }
            }
        }

        private void OnSystemRcPanelMouseLeave(object sender, MouseEventArgs e)
        {
            // Clears the highlight regardless of the active tool.
            if (sender is HPanel panel)
                UnhighlightArea(panel);
        }

        private void OnSystemRcPanelMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is HPanel panel)
            {
                if (panel.DataContext is RemoteControlPanelControlSystemViewModel vm)
                {
                    // With the pointer tool, the click selects the system remote control under the
                    // cursor and returns early, leaving the panel background as it is.
                    if (PlanManager.Instance.CurrentTool is ToolPointer)
                    {
                        if (e.OriginalSource is FrameworkElement fe)
                        {
                            if (fe.DataContext is SystemRemoteControl rc)
                                rc.Selected = true;
                        }
                        return;
                    }
                    else if (PlanManager.Instance.CurrentTool is ToolRC tool)
                        tool.CreateRc(vm.ControlSystem);

                    // Reached after ToolRC created a remote control, or when another tool is
                    // active. Clears the highlight that mouse enter may have set.
                    UnhighlightArea(panel);
                }
            }
        }

        #endregion

        #region IndoorUnit

        private void OnIndoorUnitMouseMove(object sender, MouseEventArgs e)
        {
            // Only the pointer tool drags, and only after a press on an indoor unit has set
            // _isDragging.
            if (!_isDragging || !(PlanManager.Instance.CurrentTool is ToolPointer))
                return;

            // GetPosition(null) measures against the window root, the same reference used for
            // _dragStart.
            var currentPosition = e.GetPosition(null);
            var diff = _dragStart - currentPosition;

            // The drag starts once the cursor has moved past the system minimum drag distance on
            // either axis with the left button still down. For example, with a threshold of 4, a
            // horizontal move of 5 starts it and a move of 3 does not.
            if (e.LeftButton == MouseButtonState.Pressed &&
                (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                 Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
                if (e.Source is FrameworkElement fe)
                {
                    if (fe.DataContext is RemoteControlPanelIndoorUnitWrapper iu)
                    {
                        if (sender is Grid grid)
                        {
                            // Alpha 75 makes the green translucent while the drag runs.
                            GroupBackground = new SolidColorBrush
                            {Color = Color.FromArgb(75, 144, 238, 144)};
                            DataObject dragData = new DataObject("rcPanelIndoorDragDrop", iu);
                            // DoDragDrop blocks until the drop completes or is cancelled, so the
                            // reset to transparent below runs only after the drag has ended.
                            DragDrop.DoDragDrop(grid, dragData, DragDropEffects.Move);
                            GroupBackground = Brushes.Transparent;
                        }
                    }
                }
            }
        }

        private void OnIndoorUnitMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Records the press point in the same window-relative coordinates the move handler
            // uses.
            _dragStart = e.GetPosition(null);
            _isDragging = true;
        }

        private void OnIndoorUnitMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clearing the flag ends any pending drag. A press and release without enough movement
            // simply selects the indoor unit under the cursor.
            _isDragging = false;

            if (e.Source is FrameworkElement fe)
            {
                if (fe.DataContext is RemoteControlPanelIndoorUnitWrapper iu)
                    iu.IndoorUnit.Selected = true;
            }
        }

        #endregion

        #region Device Rc

        private void OnDeviceRcCellMouseEnter(object sender, MouseEventArgs e)
        {
            // Same rule as for system panels, but for ToolDeviceRc with RemoteControlDeviceData on
            // a group cell.
            if (sender is Border border && PlanManager.Instance.CurrentTool is ToolDeviceRc tool)
            {
                if (tool.ToolOptions is RemoteControlDeviceData rc)
                {
                    if (tool.CanPlaceCurrentData())
                        HighlightArea(border);
                }
            }
        }

        private void OnDeviceRcCellMouseLeave(object sender, MouseEventArgs e)
        {
            // For a sender that is not a Border the cast yields null, which UnhighlightArea
            // ignores.
            UnhighlightArea(sender as Border);
        }

        private void OnDeviceRcCellMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border)
            {
                if (border.DataContext is RemoteControlPanelRcGroup vm)
                {
                    if (PlanManager.Instance.CurrentTool is ToolPointer)
                    {
                        // With the pointer tool, the first remote control of the group is taken,
                        // and the indoor unit whose RC is that same control is selected. Nothing
                        // happens if the group has no remote controls or no unit matches.
                        var rc = vm.RemoteControls.FirstOrDefault();
                        if (rc != null)
                        {
                            var indoorUnit = vm.IndoorUnits.FirstOrDefault(iu => iu.IndoorUnit.RC == rc.RemoteControl);
                            if (indoorUnit != null)
                                indoorUnit.IndoorUnit.Selected = true;
                        }
                    }
                    else if (PlanManager.Instance.CurrentTool is ToolDeviceRc tool)
                    {
                        // ToolDeviceRc creates a remote control for every indoor unit of the
                        // group. The view model is then rebuilt, and the method returns without
                        // the unhighlight step below.
                        tool.CreateRc(vm.IndoorUnits.Select(w => w.IndoorUnit));
                        ReInitializeViewModel();
                        return;
                    }
                }

                // Reached with the pointer tool, with any tool other than ToolDeviceRc, or when
                // the DataContext is not a group.
                UnhighlightArea(border);
            }
        }

        private void OnRcGroupDragOver(object sender, DragEventArgs e)
        {
            if (sender is Border border)
            {
                if (border.DataContext is RemoteControlPanelRcGroup vm)
                {
                    // Only indoor unit drags are considered. For a group number above zero, Move
                    // is allowed and the inner Border is highlighted.
                    if (GetIndoorDropData(sender, e) != null)
                    {
                        if (vm.GroupNumber > 0)
                        {
                            e.Effects = DragDropEffects.Move;
                            HighlightArea(border.Child as Border);
                            return;
                        }

                        // A group number of 0 or less rejects the drop. The message explains that
                        // group numbers must be greater than 0 and are set in the indoor unit
                        // properties.
                        PointerMessage.SetMessage(
                            $"Innengeräte können nur Gruppen mit der Gruppennummer größer als 0 zugordnet werden.{Environment.NewLine}Gruppennummern können in den Eigenschaften des Innengerätes gesetzt werden.",
                            "Fernbedienungs-Gruppe zuordnen");
                    }

                    // Foreign data and rejected groups both end here with no drop effect.
                    e.Effects = DragDropEffects.None;
                }
            }
        }

        private void OnRcGroupDragLeave(object sender, DragEventArgs e)
        {
            if (sender is Border border)
                UnhighlightArea(border.Child as Border);

            // Hides any message shown by a rejected drag-over.
            PointerMessage.Hide();
        }

        private void OnRcGroupDrop(object sender, DragEventArgs e)
        {
            // The drop ends the press, so the flag is cleared here as well as on mouse up.
            _isDragging = false;

            if (sender is Border border)
            {
                var iu = GetIndoorDropData(sender, e);
                // Only an indoor unit whose RC is a RemoteControlDevice is reassigned. SetGroup
                // gives it the target group's number, the plan is flagged as changed and the view
                // model is rebuilt.
                if (iu?.IndoorUnit?.RC is RemoteControlDevice rc)
                {
                    if (border.DataContext is RemoteControlPanelRcGroup vm)
                    {
                        rc.SetGroup(vm.GroupNumber, true);
                        PlanManager.Instance.IsChangedPlan = true;
                        ReInitializeViewModel();
                        return;
                    }
                }

                // A drop that reassigned nothing removes the drag-over highlight from the inner
                // Border.
                UnhighlightArea(border.Child as Border);
            }
        }

        #endregion

        #region Cycle

        private void OnOutdoorUnitClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                if (fe.DataContext is RemoteControlPanelCycleViewModel vm)
                {
                    // Selects the cycle's outdoor unit. A null cycle or a null outdoor unit is
                    // ignored.
                    var ou = vm.Cycle?.OutdoorUnit;
                    if (ou != null)
                        ou.Selected = true;
                }
            }
        }

        #endregion

        #region LocalRc

        private void OnLocalRcHeaderMouseUp(object sender, MouseButtonEventArgs e)
        {
            // With ToolDeviceRc, the click collects the indoor units of every cycle of every
            // control system into one list and passes them to the tool in a single CreateRc call.
            if (PlanManager.Instance.CurrentTool is ToolDeviceRc tool)
            {
                if (this.DataContext is RemoteControlPanel2ViewModel vm)
                {
                    var ius = new List<PlotElementIndoorUnit>();
                    foreach (var cycles in vm.ControlSystems.Select(c => c.Cycles))
                    {
                        foreach (var cycle in cycles.Select(c => c.Cycle))
                            ius.AddRange(cycle.PlotElements.OfType<PlotElementIndoorUnit>());
                    }

                    tool.CreateRc(ius);
                    ReInitializeViewModel();
                }
            }
        }

        private void OnLocalRcHeaderMouseEnter(object sender, MouseEventArgs e)
        {
            // Highlights only while ToolDeviceRc is active, matching the tool that the header
            // click acts on.
            if (PlanManager.Instance.CurrentTool is ToolDeviceRc)
            {
                if (sender is Border border)
                    HighlightArea(border);
            }
        }

        private void OnLocalRcHeaderMouseLeave(object sender, MouseEventArgs e)
        {
            if (PlanManager.Instance.CurrentTool is ToolDeviceRc)
                UnhighlightArea(sender as Border);
        }

        #endregion

        #endregion

        #region Helper

        /// <summary>
        /// Border and Panel each declare their own Background, so each is cast separately. Any
        /// other element, or null, is left unchanged.
        /// </summary>
        private void HighlightArea(FrameworkElement fe)
        {
            if (fe is Border border)
                border.Background = Brushes.LightGreen;
            else if (fe is HPanel panel)
                panel.Background = Brushes.LightGreen;
        }

        /// <summary>
        /// Mirror of HighlightArea, resetting the same two element kinds to transparent.
        /// </summary>
        private void UnhighlightArea(FrameworkElement fe)
        {
            if (fe is Border border)
                border.Background = Brushes.Transparent;
            else if (fe is HPanel panel)
                panel.Background = Brushes.Transparent;
        }

        #endregion

        private void RemotePanelDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the outgoing view model is cleaned up here. A new one is left untouched.
            if (e.OldValue is RemoteControlPanel2ViewModel vm)
                vm.Cleanup();
        }

        private void RemotePanelUnloaded(object sender, RoutedEventArgs e)
        {
            // Cleans up whichever panel view model is attached when the control leaves the tree.
            if (this.DataContext is RemoteControlPanel2ViewModel vm)
                vm.Cleanup();
        }

        private void OnGroupLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking a group only selects something while the pointer tool is active.
            if (PlanManager.Instance.CurrentTool is ToolPointer)
            {
                if (sender is FrameworkElement fe)
                {
                    if (fe.DataContext is RemoteControlPanelRcGroup vm)
                    {
                        if (vm.IndoorUnits.Any())
                        {
                            // Prefers the indoor unit whose RC reports data and otherwise falls
                            // back to the first unit. For example, with units A (RC without data)
                            // and B (RC with data), B is selected; if neither has data, A is.
                            var stdIndoorUnit =
                                vm.IndoorUnits.FirstOrDefault(iu => iu.IndoorUnit?.RC?.HasData() == true);

                            if (stdIndoorUnit != null)
                                stdIndoorUnit.IndoorUnit.Selected = true;
                            else
                                vm.IndoorUnits[0].IndoorUnit.Selected = true;
                        }
                    }
                }
            }
        }

        private void OnAddressKeyUp(object sender, KeyEventArgs e)
        {
            // Enter moves focus to the next element rather than staying in the address box.
            if (e.Key == Key.Enter)
            {
                if (sender is TextBox tb)
                    tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        private void OnAddressGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Selects the whole text on focus so typing replaces the current address.
            if (sender is TextBox tb)
                tb.SelectAll();
        }
    }

    public class TitleRowHeightConverter : IValueConverter
    {
        /// <summary>
        /// Maps true to 50 and anything else, including null or a non-bool, to 0. Returns a pixel
        /// GridLength when the target type is GridLength, and a plain double otherwise.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var height = value is bool visible && visible ? 50.0 : 0.0;
            if (targetType == typeof(GridLength))
                return new GridLength(height);
            return height;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The conversion only runs one way; converting back always throws.
            throw new NotSupportedException();
        }
    }
}
