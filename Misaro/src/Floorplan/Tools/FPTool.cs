/*
 * Base type for floor-plan editing tools. It keeps a static registry with at most one instance per
 * concrete type, and one static current tool. Setting IsActive to true ends the previous tool
 * before switching, and raises PropertyChanged so bound controls can refresh. The static
 * constructor forwards the plan manager's general key-up events to whichever tool is current. When
 * no tool is current, a do-nothing placeholder stands in, so callers never get null. Subclasses
 * override the internal virtual hooks, and the base supplies hit-testing and grid-snapping
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Input;
using System.Xml.Linq;

using Misaro;
using Misaro.Core;
using Misaro.Utils;
using Misaro.Floorplan.StructuralElements;
using Misaro.Floorplan;

namespace Misaro.Floorplan.Tools
{
    /// <summary>
    /// FPTool [Floor Plan Tool] is the basic structure for all tools that are used in FPCanvas
    /// </summary>
    public class FPTool : INotifyPropertyChanged
    {
        /// <summary>
        /// Grid spacing used by GetSnapToGridPosition, in the same units as the positions it
        /// rounds.
        /// </summary>
        public const double GridSnapWidth = 5;
        
        /// <summary>
        /// Registry filled through AddTool, which rejects a second instance of the same runtime
        /// type. ClearTools empties it.
        /// </summary>
        protected static List<FPTool> _availableTools = new List<FPTool>();

        public FootPrint _floorPlan;
        /// <summary>
        /// Plain FPTool whose hooks all do nothing. It is returned when no tool is current or a
        /// requested type is not registered.
        /// </summary>
        private static readonly FPTool _emptyTool;

        protected static FPTool _currentTool = null;
        public static FPTool CurrentTool { get { return _currentTool ?? _emptyTool; } }
        public static FootPrint CurrentFootPrint
        {
            get
            {
                // Null when no floor is selected, so callers that pass this to Mouse.GetPosition
                // depend on a floor being present.
                if (PlanManager.Instance.CurrentFloor != null) return PlanManager.Instance.CurrentFloor.RoomPlan; 
                else return null;
            }
        }
        public bool? IsActive
        {
            // Because CurrentTool falls back to the placeholder, the placeholder reports itself
            // active whenever no real tool is current.
            get { return CurrentTool == this; }
            set
            {
                if (value == true)
                {
                    SetCurrent();
                }
                else
                {
                    // False and null both land here. EndTool only acts if this tool is the current
                    // one.
                    this.EndTool();
                }
            }
        }

        static FPTool()
        {
            _emptyTool = new FPTool();
            // Runs once per application domain. Each key-up is dispatched to the tool that is
            // current at the moment the key is released.
            PlanManager.Instance.GeneralKeyUp += new EventHandler<KeyEventArgs>(PlanManger_GeneralKeyUp);
        }

        private static void PlanManger_GeneralKeyUp(object sender, KeyEventArgs e)
        {
            FPTool.CurrentTool.OnGeneral_KeyUp(sender, e);
        }

        public static void ClearTools()
        {
            _availableTools.Clear();
        }

        public static void TriggerAutoTools()
        {
            foreach (FPTool tool in _availableTools)
            {
                IAutoDrawingHandler iToolDrawing;
                if ((iToolDrawing = tool as IAutoDrawingHandler) != null)
                {
                    iToolDrawing.UpdateDrawings();
                }
            }
        }

        protected static bool AddTool(FPTool tool)
        {
            // Compares exact runtime types, so a subclass and its base class count as different
            // entries. A duplicate is refused without replacing the stored instance.
            if (_availableTools.Count(t => t.GetType() == tool.GetType()) == 0) // only add, if the type doesn't exist already
            {
                _availableTools.Add(tool);
                return true;
            }
            return false;

        }

        private void SetCurrent()
        {
            if (_currentTool != null)
            {
                // The old tool must be ended while it is still current, because EndTool checks
                // IsActive. Reassigning _currentTool first would skip its OnEndTool. If this tool
                // is already current, it is ended and then started again.
                _currentTool.EndTool();
            }
            _currentTool = this;
            // Only the new tool raises here. The previous tool raised its own notification inside
            // EndTool.
            OnIsActivePropertyChanged();
            OnSetCurrent();
        }

        internal void EndTool()
        {
            if (this.IsActive == true)
            {
                this.OnEndTool();
                this.OnIsActivePropertyChanged();
            }
        }

        internal static FPTool GetRegisteredToolFromType(Type type)
        {
            foreach (FPTool t in _availableTools)
            {
                if (type == t.GetType()) return t;
            }
            // An unregistered type yields the placeholder tool rather than null.
            return _emptyTool;
        }

        internal virtual void OnSetCurrent() { }
        internal virtual void OnEndTool() { }

        protected Shape GetHitShape(Visual floorLayer, System.Windows.Point pos)
        {

            // Hit-tests a 2 by 2 rectangle centred on the point. The result is read from
            // HitTestHelper.HitTestVisuals, and only its first entry counts; if that entry is not
            // a Shape, null is returned.
            HitTestHelper.HitTest(floorLayer, new RectangleGeometry(new Rect(new System.Windows.Point(pos.X - 1, pos.Y - 1), new System.Windows.Point(pos.X + 1, pos.Y + 1))), true);

            if (HitTestHelper.HitTestVisuals.Count > 0)
            {
                Shape result;
                if ((result = HitTestHelper.HitTestVisuals[0] as Shape) != null)
                {
                    return result;
                }
            }
            return null;
        }

        protected Shape GetHitShape(Visual floorLayer)
        {
            // Uses the live mouse position relative to the current footprint, not a position
            // supplied by the caller.
            System.Windows.Point lastRightClickedPos = System.Windows.Input.Mouse.GetPosition(CurrentFootPrint);

            HitTestHelper.HitTest(floorLayer, new RectangleGeometry(new Rect(new System.Windows.Point(lastRightClickedPos.X - 1, lastRightClickedPos.Y - 1), new System.Windows.Point(lastRightClickedPos.X + 1, lastRightClickedPos.Y + 1))), true);

            if (HitTestHelper.HitTestVisuals.Count > 0)
            {
                Shape result;
                if ((result = HitTestHelper.HitTestVisuals[0] as Shape) != null)
                {
                    return result;
                }
            }
            return null;
        }

        protected System.Windows.Point GetSnapToGridPosition(System.Windows.Point mousePos)
        {
            // Rounds each axis to the nearest multiple of the grid width. For example, 12.4 gives
            // 2.48, which rounds to 2, giving 10; 13 gives 2.6, which rounds to 3, giving 15.
            // Math.Round rounds halves to even, so 12.5 gives 2.5, which rounds to 2, giving 10.
            return new System.Windows.Point(GridSnapWidth * Math.Round(mousePos.X / GridSnapWidth), GridSnapWidth * Math.Round(mousePos.Y / GridSnapWidth));

        }
        protected System.Windows.Point GetSnapToGridMousePosition()
        {
            System.Windows.Point mousePos = System.Windows.Input.Mouse.GetPosition(CurrentFootPrint);
            // Same rounding as GetSnapToGridPosition, applied to the mouse position relative to
            // the current footprint, with the width written as 5.
            return new System.Windows.Point(5 * Math.Round(mousePos.X / 5), 5 * Math.Round(mousePos.Y / 5));
        }

        private void OnIsActivePropertyChanged()
        {
            if (this.PropertyChanged != null)
            {
                // The name must match the IsActive property exactly for bindings to pick up the
                // change.
                this.PropertyChanged(this, new PropertyChangedEventArgs("IsActive"));
            }
        }


        //EVENT METHODS
        internal virtual void OnFootPrint_MouseMove(MouseEventArgs e) { }
        internal virtual void OnFootPrint_MouseLeftButtonDown(MouseButtonEventArgs e) { }
        internal virtual void OnFootPrint_MouseLeftButtonUp(MouseButtonEventArgs e) { }
        internal virtual void OnControlPointShape_MouseEnter(Shape sender, MouseEventArgs e) { }
        internal virtual void OnControlPointShape_MouseLeave(Shape sender, MouseEventArgs e) { }
        internal virtual void OnControlLineShape_MouseEnter(Shape sender, MouseEventArgs e) { }
        internal virtual void OnControlLineShape_MouseLeave(Shape sender, MouseEventArgs e) { }
        internal virtual void OnControlLineShape_MouseLeftButtonUp(Shape sender, MouseEventArgs e) { }
        internal virtual void OnStructuralElement_MouseLeftButtonDown(FPElement sender, MouseButtonEventArgs e) { }
        internal virtual void OnStructuralElement_MouseLeftButtonUp(FPElement sender, MouseButtonEventArgs e) { }
        internal virtual void OnStructuralElement_Redrawn(FPElement sender, EventArgs e) { }
        internal virtual void OnDrawing_Changed(FPDrawing sender) { }
        /// <summary>
        /// Receives the key-up events forwarded by the static handler, but only on the tool that is
        /// current.
        /// </summary>
        internal virtual void OnGeneral_KeyUp(object sender, KeyEventArgs e) { }
        internal virtual void OnGeneral_Delete() { }
        internal virtual void OnDeleting() { }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
