/*
 * Copy, paste and select-all command handlers for the plan's current floor. Copying keeps only the
 * element UIDs of selected copy-paste-enabled elements in one static list shared by all callers;
 * pasting resolves those UIDs again through PlanManager and clones each element onto the current
 * floor. The CanExecute handlers allow copy and paste only while the pointer tool is active, and
 * paste only while some stored UID still resolves to a copy-paste-enabled element.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Misaro.Core
{
    public class PlanClipboard
    {
        /// <summary>
        /// Holds only UIDs, so paste uses the elements as they are at paste time. It is cleared by
        /// Reset and refilled by each copy.
        /// </summary>
        static List<uint> _unitId = new List<uint>();

        /// <summary>
        /// Is false if the stored UIDs no longer resolve to any copy-paste-enabled element, even
        /// when the list is not empty.
        /// </summary>
        private static bool HasData
        {
            get
            {
                if (_unitId.Count > 0)
                    foreach (var u in PlanManager.Instance.GetPlotElementsByUId(_unitId))
                        if (u.IsCopyPasteEnabled)
                            return true;
                return false;  
            }
        }

        private static bool CanCopy
        {
            get
            {
                if (PlanManager.Instance.CurrentFloor != null && PlanManager.Instance.CurrentFloor.SelectedPlotElements.Count > 0)
                    foreach (var u in PlanManager.Instance.CurrentFloor.SelectedPlotElements)
                        if (u.IsCopyPasteEnabled)
                            return true;
                return false;
            }
        }

        public static void Reset()
        {
            _unitId.Clear();
        }

        public static void Copy_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = PlanManager.Instance.CurrentToolType == Tools.MisaroToolType.POINTER && CanCopy;
        }

        public static void Copy_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
			// With an empty selection the previous clipboard content is kept, because Reset runs
			// only inside this branch.
			if (PlanManager.Instance.CurrentToolType == Tools.MisaroToolType.POINTER && PlanManager.Instance.CurrentFloor.SelectedPlotElements.Count > 0)
			{
				// Clearing first makes each copy replace the clipboard rather than add to it.
				Reset();
				foreach(var u in PlanManager.Instance.CurrentFloor.SelectedPlotElements)
                    if (u.IsCopyPasteEnabled)
					    _unitId.Add(u.ElementUid);
            }
        }

        public static void Paste_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = PlanManager.Instance.CurrentToolType == Tools.MisaroToolType.POINTER && HasData;
        }

        /// <summary>
        /// useMousePos selects a start at the pointer or context menu, or else a row centred on the
        /// floor.
        /// </summary>
        static void HandlePaste(bool useMousePos)
        {
            if (PlanManager.Instance.CurrentToolType != Tools.MisaroToolType.POINTER)
                return;

            var floor = PlanManager.Instance.CurrentFloor;
			if (floor != null)
			{
                Point startPos = new Point();
                var plotElements = PlanManager.Instance.GetPlotElementsByUId(_unitId);
                var ungultig = new List<Plot.PlotElement>();
                foreach (var u in plotElements)
                {
                    // Rejected elements are skipped before a start position is set, so the first
                    // accepted element sets it.
                    if (!PlanValidator.CanPlaceElementInCurrentFloorAndCycle(u.Data, true))
                    {
                        ungultig.Add(u);
                        continue;
                    }

                    // (0,0) marks that no element has been placed yet in this paste.
                    if (startPos.X == 0 && startPos.Y == 0)
                    {
                        if (useMousePos)
                        {
                            Point mousePos = Mouse.GetPosition(floor);
                            // Pointer-to-floor minus pointer-to-menu is the menu's origin on the
                            // floor, so pasting from the menu lands where the menu opened.
                            Point menuPos = floor.ContextMenu != null && floor.ContextMenu.Visibility == Visibility.Visible ? Mouse.GetPosition(floor.ContextMenu) : new Point(0, 0);

                            startPos = floor.GetSnapToGridPosition(new Point(mousePos.X - menuPos.X, mousePos.Y - menuPos.Y));
                        }
                        else
                        {
                            // Centres a row of all elements at 1.25 widths each, e.g. floor width
                            // 1000, element width 80, 2 elements: (1000 - 200) / 2 = 400.
                            startPos = floor.GetSnapToGridPosition(new Point((floor.ActualWidth - (1.25 * u.ActualWidth * plotElements.Count)) / 2, (floor.ActualHeight - u.ActualHeight) / 2));
                        }
                    }
                    else
                    {
                        // Each later element steps 1.25 of its own width right and is snapped
                        // again, e.g. 400 becomes 500.
                        startPos.X += 1.25 * u.ActualWidth;
                        startPos = floor.GetSnapToGridPosition(startPos);
                    }
                    if (u != null && u.IsCopyPasteEnabled)
                    {
                        var pe = u.CloneAtPoint(startPos);
                        if (pe != null)
                            floor.AddPlotElement(pe);
                    }
                }

                if(ungultig.Any())
                {
                    // The single-element message is chosen by the number copied, and the other
                    // message reports the count of rejected elements.
                    if (plotElements.Count == 1)
                        BelmeVan.Forms.MsgBox.ShowWarning("Das Gerät kann nicht in die aktuelle Anlage eingefügt werden.");
                    else
                        BelmeVan.Forms.MsgBox.ShowWarning($"{ungultig.Count} Geräte konnten nicht in die aktuelle Anlage eingefügt werden.");
                }
            }
        }

        public static void Paste_ContextMenu_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            HandlePaste(true);
        }

        public static void Paste_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            HandlePaste(false);
        }

        public static void SelectAll_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // Goes through PlotElementsAll, so elements that cannot be copied are selected as
            // well.
            foreach (var u in PlanManager.Instance.CurrentFloor.PlotElementsAll)
                PlanManager.Instance.CurrentFloor.SelectPlotElement(u, false);
        }
    }
}
