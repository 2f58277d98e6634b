using System;
using System.Windows;
using System.Windows.Media.Imaging;
using Misaro.Media;

namespace Misaro.Utils
{
    /// <summary>
    /// Turns port directions by quarter turns and gives their unit vectors in plan coordinates
    /// (y points down, angles turn clockwise as in WPF).
    /// </summary>
    public static class TransformHelper
    {
        /// <summary>
        /// The unit vector pointing in the direction; (0,0) for Unspecified.
        /// </summary>
        public static Vector GetVectorFromDirection(Direction direction)
        {
            switch (direction)
            {
                case Direction.Left: return new Vector(-1, 0);
                case Direction.Top: return new Vector(0, -1);
                case Direction.Right: return new Vector(1, 0);
                case Direction.Bottom: return new Vector(0, 1);
                default: return new Vector(0, 0);
            }
        }

        public static Direction RotateDirection(Direction direction, Rotation rotation)
        {
            return RotateDirection(direction, 90.0 * (int)rotation);
        }

        /// <summary>
        /// Turns the direction clockwise by the angle in degrees, rounded to quarter turns:
        /// Left, 90 gives Top; Top, -90 gives Left. Unspecified stays Unspecified.
        /// </summary>
        public static Direction RotateDirection(Direction direction, double angle)
        {
            if (direction == Direction.Unspecified)
            {
                return direction;
            }

            // Left, Top, Right and Bottom follow each other clockwise, numbered 1 to 4.
            int quarterTurns = (int)Math.Round(angle / 90.0) % 4;
            int index = ((int)direction - 1 + quarterTurns + 4) % 4;
            return (Direction)(index + 1);
        }
    }
}
