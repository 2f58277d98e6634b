/*
 * Base for product catalogue entries, tracking every created instance in the static ElementsAll
 * set. Lookups by product code and replacement id search that set, linking a product to its
 * replacement and its predecessor. Accessory items, naming rules and custom properties are stored
 * in lazily created collections. Derived classes supply the category, plottability and product
 * name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using Misaro.Plot;
using BelmeVan.Utils;

namespace Misaro.Data
{
    public abstract class ElementSharedData : IExportable
    {
        private IList<IExportable> _accessoryItems;
        private string _manualDocument;

        private Dictionary<string, string> _ndtNamingRules;

        private Dictionary<string, object> _customProperties;

        public abstract ProductCategories ProductCategory { get; }

        public abstract bool IsPlottableElement { get; }


        protected abstract string GetProductName();
        public static HashSet<ElementSharedData> ElementsAll { get; private set; }
        static ElementSharedData()
        {
            ElementsAll = new HashSet<ElementSharedData>();
        }
        protected ElementSharedData()
        {
            IsDummy = false;
            // Every instance registers itself here, which is what the static lookups below search.
            ElementsAll.Add(this);
        }

        public string ReplacementId { get; set; }

        public virtual string ShortName { get; set; }
        public virtual string FullName => ShortName;
        public ArchiveStatus Archive
        {
            get
            {

                // No replacement id means Default, the value 000000 means Closed, and any other id
                // means Replaced.
                if (ReplacementId == null) return ArchiveStatus.Default;
                else if (ReplacementId == "000000") return ArchiveStatus.Closed;
                else return ArchiveStatus.Replaced;
            }
        }

        public virtual string ProductCode { get; set; }

        public string Sap { get; set; }

        public string SapPredecessor { get; set; }

        public string NextLargerDeviceProductCode { get; set; }
        public string NextSmallerDevice { get; set; }
        public string ProductName => GetProductName();
        public string ImageSource { get; protected set; }
        public string ImageSourceHi { get; protected set; }

        public string NdtName { get; set; }

        public virtual double Price { get; set; }
        /// <summary>
        /// AsEnumerable returns its argument unchanged, so with no accessories added the null falls
        /// through to an empty sequence.
        /// </summary>
        public IEnumerable<IExportable> AccessoryItems => _accessoryItems.AsEnumerable() ?? Enumerable.Empty<IExportable>();
        public bool IsDummy { get; protected set; }

        /// <summary> Returns the file name of the PDF file to print from the "PDF" folder.</summary>
        /// <remarks> When null is set by the property setter, it returns the <see cref="FullName"/>.</remarks>
        public virtual string ManualDocument
        {
            // The stored name is used when it is set, otherwise FullName; either way the .pdf
            // extension is appended.
            get => string.IsNullOrEmpty(_manualDocument) ? $"{FullName}.pdf" : $"{_manualDocument}.pdf";
            set => _manualDocument = value;
        }

        /// <summary> Returns the file name of the XPS file to print from the "PDF" folder.</summary>
        /// <remarks> When null is set by the property setter, it returns the <see cref="FullName"/> with xps extension.</remarks>
        public virtual string ManualDocumentXps => string.IsNullOrEmpty(_manualDocument) ? $"{FullName}.xps" : $"{_manualDocument}.xps";

        /// <summary> Returns the file name of the PDF/XPS file to print from the "PDF" folder.</summary>
        /// <remarks> When null is set by the property setter, it returns the <see cref="FullName"/> without extension.</remarks>
        public virtual string ManualDocumentWithoutExtension => string.IsNullOrEmpty(_manualDocument) ? FullName : _manualDocument;

        public Size3D Dimensions { get; set; }

        public virtual object ProductSubCategory => "";
        
        public int MenuIndex { get; internal set; }
        public int ModelMenuIndex {get; internal set; }

        public HashSet<string> Tags { get; set; }

        public DeviceStatus Status { get; set; }

        public static ElementSharedData GetElementDataByProductCode(string code)
        {
            // First match in ElementsAll, or null when no element has that code.
            return ElementsAll.FirstOrDefault(data => data.ProductCode == code);
        }

        public ElementSharedData GetReplacementData()
        {
            // Finds the element whose product code equals this one's ReplacementId, or null.
            return ElementsAll.FirstOrDefault(data => data.ProductCode == ReplacementId);
        }

        public ElementSharedData GetPredecessor()
        {
            // Reverse of GetReplacementData: finds the element that names this product code as its
            // replacement.
            return ElementsAll.FirstOrDefault(data => data.ReplacementId == ProductCode);
        }

        public void AddAccessoryItem(IExportable item)
        {
            if (_accessoryItems == null)
            {
                _accessoryItems = new List<IExportable>();
            }

            // Same item is not added twice.
            if (!_accessoryItems.Contains(item))
            {
                _accessoryItems.Add(item);
            }
        }
        
        public void AddNdtNamingRule(string key, string val)
        {
            if (_ndtNamingRules == null)
            {
                _ndtNamingRules = new Dictionary<string, string>();
            }
            // A repeated key overwrites the earlier rule.
            _ndtNamingRules[key] = val;
        }

        /// <summary>
        /// Leaves val unchanged and returns false when no rule exists for the key.
        /// </summary>
        public bool GetNdtNamingRule(string key, ref string val)
        {
            if (_ndtNamingRules == null) return false;
            
            if (_ndtNamingRules.TryGetValue(key, out var outVal))
            {
                val = outVal;
                return true;
            }
            return false;
        }
        
        public T GetCustomProperty<T>(string key, T fallback = default(T))
        {
            if (_customProperties != null && _customProperties.TryGetValue(key, out var val))
            {
                // A stored value of the wrong type yields default(T), not the fallback; the
                // fallback is only used when the key is missing.
                return val is T ? (T) val : default(T);
            }
            return fallback;
        }
        
        public void SetCustomProperty<T>(string key, object val)
        {
            if (_customProperties == null)
            {
                _customProperties = new Dictionary<string, object>();
            }

            // For a string array type, a non-empty string is split on commas before storing.
            if (typeof(T) == typeof(string[]) && val is string sVal && !string.IsNullOrEmpty(sVal))
            {
                _customProperties[key] = (T)Convert.ChangeType(sVal.Split(','), typeof(T));
            } else _customProperties[key] = (T)Convert.ChangeType(val, typeof(T));
        }
    }

    public class ExportableEqualityComparer : IEqualityComparer<IExportable>
    {
        public bool Equals(IExportable x, IExportable y)
        {
            // Two items are equal when their product codes match.
            return x.ProductCode == y.ProductCode;
        }

        public int GetHashCode(IExportable obj)
        {
            return obj.ToString().ToLower().GetHashCode();
        }
    }
}
