using System.Windows.Controls;

namespace Misaro.Electro
{
	/// <summary>
	/// Accessory on a connector of the outdoor unit (CN3D, CN3S, CN3N, CN51) in the electro plan.
	/// EOutdoorUnit fills DeviceName and PrintNote.
	/// </summary>
	public partial class EOutdoorAccessory : UserControl
	{
		public EOutdoorAccessory()
		{
			InitializeComponent();
		}
	}
}
