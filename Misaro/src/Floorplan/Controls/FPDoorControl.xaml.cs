/*
 * Keeps one door-editing control, created on first access and reused afterwards. GetInstance
 * stores the given door on that shared instance and runs FillControls before returning it, so
 * callers reach the control only through a door assignment.
 */
using Misaro.Floorplan.StructuralElements;
using System.Windows.Controls;

namespace Misaro.Floorplan.Controls;

/// <summary>
/// Interaction logic of FPDoorControl.xaml
/// </summary>
public partial class FPDoorControl : UserControl
{
  private static FPDoorControl? _instance;
  private static FPDoorControl Instance
  {
    get
    {
      if (_instance == null)
      {
        _instance = new FPDoorControl();
      }

      return _instance;
    }
  }

  private FPElementDoor? _door;
  public static FPElementDoor? Door
  {
    get => Instance._door;
    private set
    {
      Instance._door = value;
      Instance.FillControls();
    }
  }

  public static FPDoorControl GetInstance(FPElementDoor? door)
  {
    Door = door;
    return Instance;
  }

  private FPDoorControl()
  {
    InitializeComponent();
    InitControls();
  }

  private void InitControls()
  {
    // These materials are added once, because the private constructor runs only when the single
    // instance is first created.
    this.cbBehind.Items.Add("Wood");
    this.cbBehind.Items.Add("Plastic");
  }

  private void FillControls()
  {
    var door = Door;
  }
}
