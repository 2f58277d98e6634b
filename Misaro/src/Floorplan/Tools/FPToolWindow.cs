/*
 * Creates windows through FPToolWallElement's click handling; CreateElement puts each at the
 * wall's start, and the base class then centres it on the click.
 */
using Misaro.Floorplan.StructuralElements;

namespace Misaro.Floorplan.Tools
{
    /// <summary>
    /// Sets a window into the wall that is clicked.
    /// </summary>
    public class FPToolWindow : FPToolWallElement
    {
        private static FPToolWindow _instance;
        public static FPToolWindow Instance
        {
            get
            {
                if (_instance == null) {
                    _instance = new FPToolWindow();
                    // _instance is already assigned here, so reading Instance returns the new tool
                    // instead of recursing.
                    AddTool(Instance);
                }
                return _instance;
            }
        }

        private FPToolWindow() : base()
        {
        }

        protected override FPElement CreateElement(Wall wall)
        {
            return wall.CreateWindow(0);
        }
    }
}
