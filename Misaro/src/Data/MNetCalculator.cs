namespace Misaro.Data
{
	internal interface IMNetDevice
	{
		// MNW checking method
		double MNetPoints { get; }
		BusType Bus { get; }
		uint CycleId { get; }
	}

	/// <summary>
	/// None is 0, so an unassigned bus reads as None.
	/// </summary>
	public enum BusType
	{
		/// <summary>No bus val.</summary>
		None,
		InnerBus,
		OuterBus,
		Root
	}
}
