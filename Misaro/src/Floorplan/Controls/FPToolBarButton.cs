/*
 * Toolbar toggle buttons that act as radio groups and can follow a tool's active state. Every
 * constructed button joins a static list, and when one is checked every other button with the same
 * Group string is unchecked. Setting Tool binds IsChecked to that tool's IsActive property.
 */
using Misaro.Floorplan.Tools;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;

namespace Misaro.Floorplan.Controls
{
    public class FPToolBarButton : CheckBox
    {
        public static readonly DependencyProperty ToolProperty = DependencyProperty.Register("Tool", typeof(FPTool), typeof(FPToolBarButton), new FrameworkPropertyMetadata(null, OnToolSet));
        public FPTool Tool
        {
            get { return (FPTool)GetValue(ToolProperty); }
            set { SetValue(ToolProperty, value); }
        }

        public static readonly DependencyProperty GroupProperty = DependencyProperty.Register("Group", typeof(string), typeof(FPToolBarButton), new FrameworkPropertyMetadata(""));
        public string Group
        {
            get { return (string)GetValue(GroupProperty); }
            set { SetValue(GroupProperty, value); }
        }

        /// <summary>
        /// Buttons are added on construction and never removed, so this holds every button created
        /// so far.
        /// </summary>
        static List<FPToolBarButton> _allButtons = new List<FPToolBarButton>();

        public FPToolBarButton()
        {
            try {
                // Bases the look on the toolbar check box style; FindResource throws when the key
                // cannot be resolved, and the catch keeps the default style.
                Style = new Style(typeof(CheckBox), (Style)FindResource(ToolBar.CheckBoxStyleKey));
            } catch {
                //There is no ToolBar.CheckBoxStyleKey resource in some of the tabs with toolbar to decide which tool to use.
            }
            _allButtons.Add(this);
            Checked += FPToolBarButton_Checked;
        }

        void FPToolBarButton_Checked(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < _allButtons.Count; i++)
            {
                FPToolBarButton button = _allButtons[i];
                // Buttons left with the default empty Group all share one group.
                if (button.Group == Group)
                {
                    // Other buttons are set to false, which raises Unchecked rather than Checked,
                    // so this handler does not run again for them.
                    button.IsChecked = (button == this);
                }
            }
        }

        private static void OnToolSet(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.Property.Name == "Tool")
            {
                ((FPToolBarButton)d).SetBinding();
            }
        }

        private void SetBinding()
        {
            // A null Tool leaves any existing binding in place.
            if (Tool != null)
            {
                Binding b = new Binding();
                b.Source = Tool;
                b.Path = new PropertyPath("IsActive");
                // IsChecked binds two-way by default, so checking the button also sets IsActive on
                // the tool.
                b.Mode = BindingMode.Default;

                SetBinding(ToggleButton.IsCheckedProperty, b);
            }
        }
    }
}
