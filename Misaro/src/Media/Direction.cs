/*
 * Four side directions plus Unspecified, which is the default value (0).
 */
namespace Misaro.Media
{
    public enum Direction
    {
        Unspecified,
        Left,
        Top,
        Right,
        Bottom,
    }
}
