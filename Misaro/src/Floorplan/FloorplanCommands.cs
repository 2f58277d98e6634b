/*
 * Holds the floor plan's routed UI commands as static singletons, each labelled with the localized
 * properties text and named so FloorplanCommandBindings can match them by Name.
 */
using System.Windows.Input;
using Misaro.Properties;

namespace Misaro.Floorplan {
  public class FloorplanCommands {
    private static RoutedUICommand _drawingProperties = CreateCommand(Resources.Translation_Properties, "DrawingProperties");
    private static RoutedUICommand _structuralElementProperties = CreateCommand(Resources.Translation_Properties, "StructuralElementProperties");
    
    public static RoutedUICommand DrawingProperties { get { return _drawingProperties; } }
    public static RoutedUICommand StructuralElementProperties { get { return _structuralElementProperties; } }
    
    #region Command Creation Helper
    private static RoutedUICommand CreateCommand(string text, string name) {
      return CreateCommand(text, name, Key.None, ModifierKeys.None);
    }
    private static RoutedUICommand CreateCommand(string text, string name, Key key, ModifierKeys modifiers) {
      // The shorter overload passes Key.None and ModifierKeys.None into this one.
      // FloorplanCommands is registered as the owner type of every command created here.
      return new RoutedUICommand(text, name, typeof(FloorplanCommands)) { InputGestures = { new KeyGesture(key, modifiers) } };
    }
    #endregion
  }
}
