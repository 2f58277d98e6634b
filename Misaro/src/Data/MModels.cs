/*
 * Declares enums for cooling cycle series, archive status, device status and address kinds. It
 * also declares IExportable, an exportable product item with codes, category, price and nested
 * accessory items.
 */
using System.Collections.Generic;
using Misaro.Core;

namespace Misaro.Data
{
	// Cooling cycle series
	public enum CoolingCycleSeriesPreset
	{
		S, Y, R2R32, R2R410A
	}

	public enum ArchiveStatus
	{
		Default, Replaced, Closed
	}

	public enum DeviceStatus
	{
		Enabled, Disabled
	}

	public enum AddressType
	{
		Outdoor, Indoor, Bc, DeviceRc, SystemRc
	}

	public interface IExportable
	{
		/// <summary>
		/// ProductCode is the only writable code here; the SAP numbers and name are read-only.
		/// </summary>
		string ProductCode { set; get; }
		string ProductName { get; }
		ProductCategories ProductCategory { get; }
		string Sap { get; }
		string SapPredecessor { get; }
		double Price { get; set; }
		/// <summary>
		/// Accessories are themselves IExportable, so a single item can carry a nested tree of
		/// items.
		/// </summary>
		IEnumerable<IExportable> AccessoryItems { get; }
		void AddAccessoryItem(IExportable item);
	}
}
