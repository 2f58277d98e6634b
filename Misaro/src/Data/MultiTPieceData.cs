using Misaro.Properties;

namespace Misaro.Data
{
	/// <summary>
	/// Represents all data that can be found in a price list for a refrigerant gas distributor.
	/// </summary>
	public class MultiTPieceData : ElementSharedData
	{
		/// <summary>
		/// Full name of this branching device with model specification, e.g. 'ABHA 100D'
		/// </summary>
		public string DeviceName { get; protected set; }
		/// <summary>
		/// Number of ports.
		/// </summary>
		public uint NumPorts { get; protected set; }
		/// <summary>
		/// Maximum capacity sum of connected sub indoor units
		/// </summary>
		public double MaxCapacity { get; protected set; }

		/// <summary>
		/// A new placeholder on every read: 0 ports and 0 capacity.
		/// </summary>
		public static MultiTPieceData Empty
		{
			get { return new MultiTPieceData("Undefined", 0, 0); }
		}

		public double DefaultInstallationHeight
		{
			// Same default height as ceiling-type indoor units.
			get { return -1; }
		}

		/// <summary>
		/// Returns <see cref="DeviceName" />.
		/// </summary>
		/// <returns></returns>
		protected override string GetProductName()
		{
			return DeviceName;
		}

		/// <summary> Product Category: Branching Device. </summary>
		public override ProductCategories ProductCategory
		{
			get { return ProductCategories.MultiTPieces; }
		}

		public override bool IsPlottableElement 
		{ 
			get { return true; } 
		}

		public MultiTPieceData(string deviceName, uint numPorts, double maxCapacity)
		{
			DeviceName     = deviceName;
			// The short name always equals the device name.
			ShortName      = deviceName;
			NumPorts  = numPorts;
			MaxCapacity    = maxCapacity;

			// Every distributor uses the same image, whatever its port count.
			ImageSource = KlimaConfig.BranchingImagesDir + "Header3.png";
			ImageSourceHi = KlimaConfig.BranchingImagesHiResDir + "Header3.png";
		}
	}
}
