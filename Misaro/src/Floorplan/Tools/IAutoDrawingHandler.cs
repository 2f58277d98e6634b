/*
 * Single-method contract whose implementers update their drawings when UpdateDrawings is called.
 */
namespace Misaro.Floorplan.Tools
{
    public interface IAutoDrawingHandler
    {
        void UpdateDrawings();
    }
}
