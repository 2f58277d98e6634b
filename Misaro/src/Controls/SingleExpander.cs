/*
 * Expander that, when expanded, collapses every other registered SingleExpander with the same Tag,
 * so one per group stays open. A static list holds the instances. Unloading removes an instance
 * and its handlers, and loading again restores them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Controls
{
    public class SingleExpander : Expander
    {
        private static List<SingleExpander> _all = new List<SingleExpander>();

        public SingleExpander()
        {
            _all.Add(this);
            Expanded += SingleExpander_Expanded;
            Unloaded += SingleExpander_Unloaded;
            Loaded += SingleExpander_Loaded;
        }

        private void SingleExpander_Loaded(object sender, RoutedEventArgs e)
        {
            // The constructor has already registered the instance, so this only acts after an
            // Unloaded.
            if (_all.Contains(this))
                return;
            _all.Add(this);
            Expanded += SingleExpander_Expanded;
            Unloaded += SingleExpander_Unloaded;
        }

        private void SingleExpander_Expanded(object sender, RoutedEventArgs e)
        {
            // Tag is compared with ==, which on object is reference equality. Expanders without a
            // Tag form one group.
            var expandedAll = _all.Where(exp => exp.Tag == Tag && exp != this);
            foreach (var exp in expandedAll)
                exp.IsExpanded = false;
        }

        private void SingleExpander_Unloaded(object sender, RoutedEventArgs e)
        {
            Unloaded -= SingleExpander_Unloaded;
            Expanded -= SingleExpander_Expanded;
            if (_all.Contains(this))
                _all.Remove(this);
        }
    }
}
