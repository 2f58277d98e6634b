/*
 * Two edit modes: Default (0) and Add (1).
 */
namespace Misaro.Tools
{
    public enum ConnectorEditMode
    {
        Default,
        Add
    }
}
