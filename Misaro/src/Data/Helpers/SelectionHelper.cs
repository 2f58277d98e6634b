  /*
   * Tracks selected plan elements in one static set. Select clears earlier selections before
   * adding, and IsSelectedChanged fires only when the set actually changes.
   */
  using System;
using System.Collections.Generic;
using System.Linq;

namespace Misaro.Data.Helpers
{
  internal static class SelectionHelper
  {
    private static readonly HashSet<IPlanElement> SelectedElements = new HashSet<IPlanElement>();

    public static event EventHandler<EventArgs> IsSelectedChanged;

        public static bool IsSelected(IPlanElement element)
    {
      return SelectedElements.Contains(element);
    }

        public static void Select(IPlanElement element, bool isSelected)
    {
      if (isSelected)
      {
        if (SelectedElements.Contains(element))
          return;
        // Selecting an element that is already selected returns early and raises no event.
        UnselectAll();
        SelectedElements.Add(element);
        IsSelectedChanged?.Invoke((object) element, EventArgs.Empty);
      }
      else
      {
        if (!SelectedElements.Contains(element))
          return;
        SelectedElements.Remove(element);
        IsSelectedChanged?.Invoke((object) element, EventArgs.Empty);
      }
    }

        public static void UnselectAll()
    {
      IPlanElement planElement;
      // The loop repeats until the set yields nothing, so it ends only once each Selected = false
      // call has taken its element out of the set.
      do
      {
        planElement = SelectedElements.FirstOrDefault();
        if (planElement != null)
          planElement.Selected = false;
      }
      while (planElement != null);
    }

        public static void Reset()
    {
      SelectedElements.Clear();
    }
  }
}
