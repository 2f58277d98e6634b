/*
 * Internal enum of vertical placements, with Undetermined (0) as the default value.
 */
namespace Misaro.Plot3D
{
    internal enum VerticalElementPosition
    {
        Undetermined,
        Bottom,
        Top,
        Channel,
        Wall
    }
}
