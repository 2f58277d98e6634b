/*
 * Seven display choices; NominalCapacity is zero, so it is the default value.
 */
namespace Misaro.Core
{
	public enum ViewOption
	{
		NominalCapacity,
		CorrectedCapacity,
		CoolingAndHeatingCapacity,
		CoolingCapacity,
		HeatingCapacity,
		Description,
		Bends
	}
}
