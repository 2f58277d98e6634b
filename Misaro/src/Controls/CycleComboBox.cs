/*
 * Combo box offering an "all" entry followed by every cooling cycle. Callers select either the
 * current cycle or the "all" entry, then read the choice back as a list of cycles.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Misaro.Core;
using Misaro.Properties;

namespace Misaro.Controls
{
    public class CycleComboBox : ComboBox
    {
        public CycleComboBox()
        {
            var items = new List<object>();
            var all = new ComboBoxItemAll(Misaro.Properties.Resources.ListItem_All);
            items.Add(all);

            // The cycles come after the "all" entry, so index 0 is always that entry, which
            // SelectAllCyclesItem relies on.
            CoolingCycle.CoolingCycles.ForEach(c => { items.Add(c); });
            ItemsSource = items;

            DisplayMemberPath = "Name";
            // With zero or one cycle the box is disabled.
            IsEnabled = CoolingCycle.CoolingCycles.Count > 1;
        }

        public void SelectCurrentCycle()
        {
            SelectedValue = CoolingCycle.CurrentCycle;
        }

        public void SelectAllCyclesItem()
        {
            if (Items.Count > 0)
                SelectedIndex = 0;
        }

        public List<CoolingCycle> GetSelectedCycles()
        {
            var ret = new List<CoolingCycle>();
            if (SelectedItem is ComboBoxItemAll)
            {
                // This returns the shared CoolingCycles list itself, not a copy.
                ret = CoolingCycle.CoolingCycles;
            }
            else if (SelectedItem is CoolingCycle)
            {
                ret.Add(SelectedItem as CoolingCycle);
            }
            // With no selection the result is an empty list.
            return ret;
        }

        public class ComboBoxItemAll
        {
            private string _name;
            public string Name { get { return _name; } }

            public ComboBoxItemAll(string name)
            {
                _name = name;
            }
        }
    }
}
