/*
 * Holds one static RoutedCommand that input and command bindings can share by reference.
 */
using System.Windows.Input;

namespace Misaro.Input {
    class CustomCommands {
        public static RoutedCommand FloorProperties = new RoutedCommand();
    }
}
