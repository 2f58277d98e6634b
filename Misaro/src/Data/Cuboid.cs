/*
 * Holds a box's length, width and height and keeps Volume equal to their product. Each dimension
 * setter and Clear recomputes Volume right away, so it never needs refreshing by the caller. The
 * constructor writes all three fields before computing Volume once.
 */
using Misaro.Utils;

namespace Misaro.Data
{
    public class Cuboid
    {
        private double _length;
        private double _width;
        private double _height;
        public double Length
        {
            get => _length;
            set
            {
                _length = value;
                UpdateVolume();
            }
        }
        public double Width
        {
            get => _width;
            set
            {
                _width = value;
                UpdateVolume();
            }
        }

        public double Height
        {
            get => _height;
            set
            {
                _height = value;
                UpdateVolume();
            }
        }
        /// <summary>
        /// Set only by UpdateVolume, so it always reflects the current three dimensions.
        /// </summary>
        public double Volume { get; private set; }
        public static Cuboid Empty => new Cuboid();
        
        public Cuboid(double length, double width, double height)
        {
            _length = length;
            _width = width;
            _height = height;
            UpdateVolume();
        }

        public Cuboid() : this(0, 0, 0)
        {
        }

        public void Clear()
        {
            _length = 0.0;
            _width = 0.0;
            _height = 0.0;
            UpdateVolume();
        }

        private void UpdateVolume()
        {
            Volume = _length * _width * _height;
        }
    }
}   // namespace Misaro.Data
