/*
 * Hosts any element inside a window and, on load, places the window against its owner, 50 units
 * below the owner's top.
 */
using System.Windows;

namespace Misaro.Floorplan.Dialogs;

/// <summary>
/// Interaction logic of FPPropertiesWindow.xaml
/// </summary>
public partial class FPPropertiesWindow : Window
{
  public UIElement ContentElement
  {
    get { return this.borderContent.Child; }
    set { this.borderContent.Child = value; }
  }

  public FPPropertiesWindow()
  {
    InitializeComponent();
  }

  private void owner_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
  {
    Close();
  }

  private void Window_Loaded(object sender, RoutedEventArgs e)
  {
    if (this.Owner != null)
    {
      // A width of NaN means auto-size; using it would make Left NaN.
      if (!double.IsNaN(this.Owner.Width) && !double.IsNaN(this.Width))
      {
        // Right edges align: owner at 100 with width 800 and this window at width 300 gives Left
        // 600.
        this.Left = this.Owner.Left + this.Owner.Width - this.Width;
      } 
      else
      {
        this.Left = this.Owner.Left;
      }

      this.Top = this.Owner.Top + 50;
    }
  }
}
