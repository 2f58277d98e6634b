/*
 * Hosts a Core.Floor inside the FloorChild panel and sizes both the container and the panel to the
 * floor's drawing area. Assigning Floor adds the floor to the panel and copies its size. After
 * that, the static DrawingAreaChanged event, shared by all floors, keeps the size in step, so
 * Cleanup must be called to unsubscribe when the container is discarded.
 */
using System.Windows;
using System.Windows.Controls;

namespace Misaro.Controls
{
    public partial class FloorContainer : UserControl
    {
        public static readonly DependencyProperty FloorProperty = DependencyProperty.Register("Floor", typeof(Core.Floor), typeof(FloorContainer),
                                      new PropertyMetadata(null, new PropertyChangedCallback(OnFloorChanged)));

        static void OnFloorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is Core.Floor floor && d is FloorContainer floorContainer)
            {
                floorContainer.Width = floor.DrawingAreaWidth;
                floorContainer.Height = floor.DrawingAreaHeight;

                floorContainer.FloorChild.Width = floorContainer.Width;
                floorContainer.FloorChild.Height = floorContainer.Height;

                floorContainer.FloorChild.Children.Add(floor);
            }
        }

        public Core.Floor Floor
        {
            get => (Core.Floor)GetValue(FloorProperty);
            set => SetValue(FloorProperty, value);
        }

        public FloorContainer()
        {
            InitializeComponent();
            // The event is static, so this subscription keeps the container reachable until
            // Cleanup removes it.
            Core.Floor.DrawingAreaChanged += Floor_DrawingAreaChanged;
        }

        public void Cleanup()
        {
            Core.Floor.DrawingAreaChanged -= Floor_DrawingAreaChanged;
            FloorChild = null;
        }

        private void Floor_DrawingAreaChanged(object sender, System.EventArgs e)
        {
            // Every container receives every floor's change, so events raised by other floors are
            // ignored.
            if (sender == Floor) // only apply it when the floor is the same
            {
                Core.Floor floor = Floor;
                if (floor != null)
                {
                    this.Width = floor.DrawingAreaWidth;
                    this.Height = floor.DrawingAreaHeight;

                    this.FloorChild.Width = floor.DrawingAreaWidth;
                    this.FloorChild.Height = floor.DrawingAreaHeight;
                }
            }
        }
    }
}
