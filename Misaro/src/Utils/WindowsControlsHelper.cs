using System.Windows.Controls;
using System.Windows.Input;
using BelmeVan.Imaging;
using Misaro.Core;

namespace Misaro.Utils
{
    /// <summary>
    /// Builds entries of context menus.
    /// </summary>
    public static class WindowsControlsHelper
    {
        /// <summary>
        /// Adds a menu item that runs the command with <paramref name="commandParameter"/> (the
        /// element the menu belongs to) as parameter. An empty header shows the command's text,
        /// an empty icon none.
        /// </summary>
        /// <param name="addCommandBinding">Puts the command's binding from MisaroCommandBindings
        /// on the item itself, since a context menu lies outside the main window's visual tree.</param>
        public static void AddCommandContextMenuItem(this ContextMenu contextMenu, RoutedUICommand command, object commandParameter, bool addCommandBinding, string header, string icon)
        {
            MenuItem mi = new MenuItem();
            mi.SnapsToDevicePixels = true;
            mi.Command = command;
            mi.CommandParameter = commandParameter;
            if (addCommandBinding)
                mi.CommandBindings.Add(MisaroCommandBindings.GetCommandBinding(command));
            if (!string.IsNullOrEmpty(header))
                mi.Header = header;
            if (!string.IsNullOrEmpty(icon))
                mi.Icon = ImageHelper.GetImageFromLocalAssembly(icon);
            // A non-empty value stops WPF from showing the command's key gesture next to the
            // entry.
            mi.InputGestureText = " ";
            contextMenu.Items.Add(mi);
        }
    }
}
