/*
 * Implementers return a WPF UserControl through GetPropertyControl.
 */
using System.Windows.Controls;

namespace Misaro.Floorplan
{
    public interface IPropertyControlHandler
    {
        UserControl GetPropertyControl();
    }
}
