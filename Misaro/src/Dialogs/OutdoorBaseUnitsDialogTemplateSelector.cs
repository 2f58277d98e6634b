/*
 * Chooses the layout template for the outdoor base units dialog from how many base units its unit
 * has.
 */
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Dialogs
{
    public class OutdoorBaseUnitsDialogTemplateSelector : DataTemplateSelector
    {
        public DataTemplate SingleUnitTemplate { get; set; }
        public DataTemplate TwoUnitsTemplate { get; set; }
        public DataTemplate ThreeUnitsTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Counts 0, 2 and 3 select their own templates; any other count, a null unit or an
            // item that is not that dialog falls through to the three-unit template.
            if (item is OutdoorBaseUnitsDialog dialog && dialog.Unit != null)
            {
                int nunits = dialog.Unit.BaseUnits.Count;
                switch (nunits)
                {
                    case 0: return SingleUnitTemplate;
                    case 2: return TwoUnitsTemplate;
                    case 3: return ThreeUnitsTemplate;
                }
            }

            return ThreeUnitsTemplate;
        }
    }
}
