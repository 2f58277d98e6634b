/*
 * Internal enum with two floor alignment values: Aside (0) and Behind (1).
 */
namespace Misaro.Plot3D
{
    internal enum FloorAlignments3D
    {
        Aside,
        Behind
    }
}
