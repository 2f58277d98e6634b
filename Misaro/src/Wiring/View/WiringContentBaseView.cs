/*
 * Base control for wiring views that stores each element's position and size within a shared grid
 * in its WiringElement view model.
 */
namespace Misaro.Wiring.View
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using Misaro.Wiring.ViewModel;

    public class WiringContentBaseView : UserControl
    {
        protected void HandleSizeChanged(Grid commonParent, FrameworkElement fe)
        {
            if (fe is { DataContext: WiringElement dc } && fe.TransformToAncestor(commonParent) is MatrixTransform m)
            {
                // Only the transform offsets are used, giving the top-left corner in grid
                // coordinates. Width and height are the element's own actual size.
                dc.RenderBounds = new Rect(m.Matrix.OffsetX, m.Matrix.OffsetY, fe.ActualWidth, fe.ActualHeight);
            }
        }
    }
}
