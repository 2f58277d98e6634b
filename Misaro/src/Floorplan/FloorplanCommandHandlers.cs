/*
 * Static handlers for the floor plan commands. Each properties handler reads the command
 * parameter, loads that object's property control into the shared FPManager.PropertiesWindow, ties
 * the window to the hosting window and shows it modally. The delete handler hands the work to the
 * current tool.
 */
using System.Windows;
using System.Windows.Input;

using Misaro.Core;
using Misaro.Utils;
using Misaro.Floorplan.StructuralElements;
using Misaro.Floorplan.Dialogs;
using Misaro.Floorplan.Tools;

namespace Misaro.Floorplan {
  public class FloorplanCommandHandlers {
    #region FloorplanCommands.Delete
    /// <summary>
    /// What deletion actually does depends on which FPTool is current at the time.
    /// </summary>
    public static void Delete_Executed(object sender, ExecutedRoutedEventArgs e) {
      FPTool.CurrentTool.OnGeneral_Delete();
    }
    
    public static void Delete_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
      // Only allow deleting if currently editing the floor plan and the pointer is active.
      e.CanExecute = (((PlanManager.Instance.CurrentFloor.DisplayMode == FloorDisplayMode.EditFloorPlan) && ((FPTool.CurrentTool as FPToolPointer) != null)));
    }
    #endregion
    
    #region FloorplanCommands.DrawingProperties
    /// <summary>
    /// Only RoomDrawing parameters open the dialog; other drawing types and non-drawing parameters
    /// are ignored.
    /// </summary>
    public static void DrawingProperties_Executed(object sender, ExecutedRoutedEventArgs e) {
      FPDrawing d = e.Parameter as FPDrawing;
      if (d != null) {
        RoomDrawing rd = d as RoomDrawing;
        if (rd != null) {
          FPPropertiesWindow frd = FPManager.PropertiesWindow;
          frd.ContentElement = rd.GetPropertyControl();
          // Owner is set only when the footprint sits inside a window. ShowDialog blocks until the
          // dialog closes, so the redraw that follows picks up the edited properties.
          Window fw = Window.GetWindow(d.ParentFootPrint);
          if (fw != null) {
            frd.Owner = fw;
          }
          frd.ShowDialog();
          d.Redraw();
        }
      }
    }
    public static void DrawingProperties_CanExecuted(object sender, CanExecuteRoutedEventArgs e) {
      e.CanExecute = true;
    }
    #endregion
    
    #region FloorplanCommands.StructuralElementProperties
    /// <summary>
    /// Only windows and doors get a property control; any other FPElement does nothing. The owner
    /// comes from the current tool's footprint, not the element's own, and no redraw follows.
    /// </summary>
    public static void StructuralElementProperties_Executed(object sender, ExecutedRoutedEventArgs e) {
      FPElement element = e.Parameter as FPElement;
      if (element != null) {
        if (element is FPElementWindow) {
          FPPropertiesWindow fdwd = FPManager.PropertiesWindow;
          fdwd.ContentElement = (element as FPElementWindow).GetPropertyControl();
          Window fw = Window.GetWindow(FPTool.CurrentFootPrint);
          if (fw != null) {
            fdwd.Owner = fw;
          }
          fdwd.ShowDialog();
        } else if (element is FPElementDoor) {
          FPPropertiesWindow fddd = FPManager.PropertiesWindow;
          fddd.ContentElement = (element as FPElementDoor).GetPropertyControl();
          Window fw = Window.GetWindow(FPTool.CurrentFootPrint);
          if (fw != null) {
            fddd.Owner = fw;
          }
          fddd.ShowDialog();
        }
      }
    }
    public static void StructuralElementProperties_CanExecuted(object sender, CanExecuteRoutedEventArgs e) {
      e.CanExecute = true;
    }
    #endregion
  }
}
