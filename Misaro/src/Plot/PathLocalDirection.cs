/*
 * Directions relative to a path, with Unspecified as the default value (0).
 */
namespace Misaro.Plot
{
    public enum PathLocalDirection
    {
        Unspecified,
        LocalLeft,
        LocalTop,
        LocalRight,
        LocalBottom,
    }
}
