/*
 * Builds a WPF CommandBinding for a routed command and attaches the matching Executed and
 * CanExecute handlers from FloorplanCommandHandlers, choosing them by comparing command names.
 */
using System.Windows;
using System.Windows.Input;

using Misaro.Floorplan.StructuralElements;
using Misaro.Floorplan.Dialogs;
using Misaro.Utils;

namespace Misaro.Floorplan {
  public class FloorplanCommandBindings {
    public static CommandBinding GetCommandBinding(RoutedUICommand command) {
      CommandBinding result = new CommandBinding(command);
      
      // Matching is by the Name string, so any command other than these two gets a binding with no
      // handlers attached.
      if (command.Name == FloorplanCommands.DrawingProperties.Name) {
        result.Executed += FloorplanCommandHandlers.DrawingProperties_Executed;
        result.CanExecute += FloorplanCommandHandlers.DrawingProperties_CanExecuted;
      } else if (command.Name == FloorplanCommands.StructuralElementProperties.Name) {
        result.Executed += FloorplanCommandHandlers.StructuralElementProperties_Executed;
        result.CanExecute += FloorplanCommandHandlers.StructuralElementProperties_CanExecuted;
      }
      
      return result;
    }
  }
}
