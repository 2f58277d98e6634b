/*
 * Creates doors through FPToolWallElement's click handling, which calls CreateElement and then
 * centres the new door on the clicked point.
 */
using Misaro.Floorplan.StructuralElements;

namespace Misaro.Floorplan.Tools
{
    /// <summary>
    /// Sets a door into the wall that is clicked.
    /// </summary>
    public class FPToolDoor : FPToolWallElement
    {
        private static FPToolDoor _instance;
        public static FPToolDoor Instance
        {
            get
            {
                if (_instance == null) {
                    _instance = new FPToolDoor();
                    // _instance is already set, so reading Instance here returns it rather than
                    // recursing.
                    AddTool(Instance);
                }
                return _instance;
            }
        }

        private FPToolDoor() : base()
        {
        }

        protected override FPElement CreateElement(Wall wall)
        {
            return wall.CreateDoor(0);
        }
    }
}
