/*
 * Holds the placement box for an external-connector gizmo symbol: position X and Y, Width, Height
 * and a Scale factor. The constructor sets all five together, and each can be changed freely
 * afterward.
 */
namespace Misaro.Tools
{
    public class ExternalConnectorGizmoSymbol
    {
        public double X
        {
            get;
            set;
        }

        public double Y
        {
            get;
            set;
        }

        public double Width
        {
            get;
            set;
        }

        public double Height
        {
            get;
            set;
        }

        public double Scale
        {
            get;
            set;
        }

        public ExternalConnectorGizmoSymbol(double x, double y, double width, double height, double scale)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Scale = scale;
        }
    }
}
