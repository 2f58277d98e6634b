using System.Windows.Controls;

namespace Misaro.Controls
{
    /// <summary>
    /// Tool bar panel holding DragButtons in its StackPanel <c>Stack</c>; the window hands that
    /// stack to the current tool when the mouse enters or leaves the panel.
    /// </summary>
    public partial class DragButtonPanel : UserControl
    {
        public DragButtonPanel()
        {
            InitializeComponent();
        }
    }
}
