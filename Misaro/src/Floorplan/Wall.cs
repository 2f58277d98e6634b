using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Shapes;
using Misaro.CoolingLoad;
using Misaro.Floorplan.Controls;
using Misaro.Floorplan.StructuralElements;

namespace Misaro.Floorplan {
    /// <summary>
    /// Wall: the control line along a room's edge. It holds what lies behind it for the cooling
    /// load and the windows and doors set into it.
    /// </summary>
    public class Wall: ControlLine, IPropertyControlHandler {

        private CLPropertyItem _wallBehind;

        /// <summary>
        /// All walls of all footprints. Built fresh on every call from the control lines list.
        /// </summary>
        public static List<Wall> Walls {
            get { return ControlLine.AllControlLines.OfType<Wall>().ToList(); }
        }

        /// <summary>
        /// What lies behind the wall. Starts with the default item of the "WallBehind" category.
        /// </summary>
        public CLPropertyItem WallBehind {
            get { return this._wallBehind; }
            set {
                this._wallBehind = value;
                FPManager.IsChangedFloorPlan = true;
            }
        }

        public IEnumerable<FPElementWindow> Windows {
            get { return this.StructuralElements.OfType<FPElementWindow>(); }
        }

        public IEnumerable<FPElementDoor> Doors {
            get { return this.StructuralElements.OfType<FPElementDoor>(); }
        }

        protected Wall(Line line, ControlPoint cp1, ControlPoint cp2, FootPrint parentFootPrint) : base(line, cp1, cp2, parentFootPrint) {
            this._wallBehind = CoolingLoadManager.WallBehindProperty.DefaultItem;
        }

        /// <summary>
        /// Create a wall if no control line between the given CPs exists. As with
        /// ControlLine.Create, an existing line is returned as is, wall or not.
        /// </summary>
        /// <param name="fp"></param>
        /// <param name="cp1"></param>
        /// <param name="cp2"></param>
        /// <returns></returns>
        public static new ControlLine Create(FootPrint fp, ControlPoint cp1, ControlPoint cp2) {
            ControlLine cl;
            if (null != (cl = ControlLine.GetControlLineByControlPoints(cp1, cp2))) {
                return (cl);
            }
            if (null != fp) {
                return new Wall(fp.CreateControlLineShape(cp1.Vertix, cp2.Vertix), cp1, cp2, fp);
            }
            return null;
        }

        /// <summary>
        /// Create a window in this wall, offset meters from CP1
        /// </summary>
        /// <param name="offset"></param>
        /// <returns></returns>
        public FPElementWindow CreateWindow(double offset) {
            FPElementWindow window = new FPElementWindow(this, offset);
            this.AddStructuralElement(window);
            return window;
        }

        /// <summary>
        /// Create a door in this wall, offset meters from CP1
        /// </summary>
        /// <param name="offset"></param>
        /// <returns></returns>
        public FPElementDoor CreateDoor(double offset) {
            FPElementDoor door = new FPElementDoor(this, offset);
            this.AddStructuralElement(door);
            return door;
        }

        /// <summary>
        /// Clone the wall on the fpTarget, with what lies behind it and its windows and doors.
        /// If the cloned points are already joined by a line that is no wall, that line is returned.
        /// </summary>
        /// <param name="cpCloned1"></param>
        /// <param name="cpCloned2"></param>
        /// <param name="fpTarget"></param>
        /// <returns></returns>
        public override ControlLine Clone(ControlPoint cpCloned1, ControlPoint cpCloned2, FootPrint fpTarget) {
            ControlLine cl = Wall.Create(fpTarget, cpCloned1, cpCloned2);
            Wall wall = cl as Wall;
            if (null != wall) {
                wall.WallBehind = this.WallBehind;
                foreach (FPElementWindow win in this.Windows) {
                    FPElementWindow winCloned = wall.CreateWindow(win.Offset);
                    winCloned.ElementWidth = win.ElementWidth;
                    winCloned.ElementHeight = win.ElementHeight;
                    winCloned.WindowShading = win.WindowShading;
                }
                foreach (FPElementDoor door in this.Doors) {
                    FPElementDoor doorCloned = wall.CreateDoor(door.Offset);
                    doorCloned.ElementWidth = door.ElementWidth;
                    doorCloned.ElementHeight = door.ElementHeight;
                }
            }
            return cl;
        }

        public UserControl GetPropertyControl() {
            return FPWallControl.GetInstance(this);
        }
    }
}
