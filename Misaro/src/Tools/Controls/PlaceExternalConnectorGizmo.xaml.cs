using System.Windows.Controls;

namespace Misaro.Tools.Controls
{
    /// <summary>
    /// Gizmo shown while an external connector is placed or dragged: marks where its paired
    /// connectors sit on the neighbouring floors. DataContext is a
    /// <see cref="PlaceExternalConnectorGizmoViewModel"/>.
    /// </summary>
    public partial class PlaceExternalConnectorGizmo : UserControl
    {
        public PlaceExternalConnectorGizmo()
        {
            InitializeComponent();
        }
    }
}
