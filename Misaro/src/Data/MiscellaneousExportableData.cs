/*
 * Describes a product line that has no dedicated data class. It holds a fixed category and name, a
 * settable product code, SAP fields, a price and a list of accessory items without duplicates. Two
 * shared instances, a bus cable and incidental material, are built by InitItem on first access and
 * reused after that.
 */
using System.Collections.Generic;
using System.Linq;
using Misaro.Properties;

namespace Misaro.Data
{
	public class MiscellaneousExportableData : IExportable
	{
		protected string               _productCode = "000000";
		private static MiscellaneousExportableData _busCable;
		private static MiscellaneousExportableData _incidentalMaterial;
		private readonly ProductCategories _productCategory;
		private readonly string _productName;
		private IList<IExportable> _accessoryItems;

		public MiscellaneousExportableData(ProductCategories productCategory, string productName)
		{
			_productCategory = productCategory;
			_productName = productName;
		}

		public static MiscellaneousExportableData BusCable
		{
			get { return _busCable ?? (_busCable = InitItem(ProductCategories.BusCables, $"{Resources.Translation_BusCable} (1{Resources.Unit_Meter})", 1)); }
		}

		public static MiscellaneousExportableData IncidentalMaterial
		{
			get { return _incidentalMaterial ?? (_incidentalMaterial = InitItem(ProductCategories.Misc, Resources.Translation_IncidentalMaterial, 2)); }
		}

		public string ProductCode
		{
			get { return _productCode; }
			set { _productCode = value; }
		}

		public string ProductName
		{
			get { return _productName; }
		}

		public ProductCategories ProductCategory
		{
			get { return _productCategory; }
		}

		public string Sap { get; set; }

		public string SapPredecessor { get; set; }

		public double Price { get; set; }

		public IEnumerable<IExportable> AccessoryItems
		{
			// Until the first AddAccessoryItem call creates the list, this returns an empty
			// sequence rather than null.
			get { return _accessoryItems?.AsEnumerable() ?? Enumerable.Empty<IExportable>(); }
		}

		/// <summary> Product Series </summary>
		public string SubCategory { get; set; }

		private static MiscellaneousExportableData InitItem(ProductCategories cat, string pName, int iProductCode)
		{
			// The code is 8000 plus the given number, written after '#00'. So BusCable (1) gets
			// '#008001' and IncidentalMaterial (2) gets '#008002'.
			return new MiscellaneousExportableData(cat, pName) { _productCode = $@"#00{8000 + iProductCode}" };
		}

		public void AddAccessoryItem(IExportable item)
		{
			if (_accessoryItems == null)
			{
				_accessoryItems = new List<IExportable>();
			}
			// Items already present by Contains are skipped, so adding the same item twice keeps
			// one entry.
			if (!_accessoryItems.Contains(item))
			{
				_accessoryItems.Add(item);
			}
		}
	}
}
