/*
 * Two route styles: Orthogonal (0, the default) and Free (1).
 */
namespace Misaro.Plot
{
    public enum ConnectionRouteType
    {
        Orthogonal,
        Free,
    }
}
