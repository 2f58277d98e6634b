/*
 * Builds a stock list as a CsvDocument. The first row holds headers for the requested columns, and
 * each exportable item from UnitDataProvider then gets one row, ordered by product category and
 * then by product name. StockExportOptions controls quoting, whether a category name appears only
 * on the first row of its category, and whether archived elements are kept. The parameterless
 * CreateCsv and CreateForSapTool pass fixed column orders and options to the main CreateCsv.
 */
using System.Collections.Generic;
using System.Linq;
using System.Resources;

using Misaro.Data;
using Misaro.Properties;

namespace Misaro.Documents
{
    /// <summary>
    /// Stockliste pro Kategorie sortiert ausgeben
    /// </summary>
    public class StockExport
    {
        /// <summary>
        /// Header and data cells follow the order of columns, and None adds neither a header nor a
        /// data cell, so the columns stay aligned.
        /// </summary>
        public CsvDocument CreateCsv(StockExportOptions options, params StockExportColumn[] columns)
        {
            var csvDoc = new CsvDocument();

            if (options.HasFlag(StockExportOptions.AddQuotes))
                csvDoc.AddQuotes = true;

            // Category names are looked up by a key built at runtime from the enum value, so the
            // generated Resources properties cannot be used for them.
            ResourceManager rm = new ResourceManager("Misaro.Properties.Resources", GetType().Assembly);

            List<object> headers = new List<object>();

            foreach (var col in columns)
            {
                switch (col)
                {
                    case StockExportColumn.Category:
                        headers.Add(Resources.Translation_Category);
                        break;
                    case StockExportColumn.ProductCode:
                        headers.Add("Artikelnummer");
                        break;
                    case StockExportColumn.Name:
                        headers.Add(Resources.Translation_Name);
                        break;
                    case StockExportColumn.Description:
                        headers.Add(Resources.Translation_Description);
                        break;
                    case StockExportColumn.Predecessor:
                        headers.Add(Resources.Translation_Predecessor);
                        break;
                    case StockExportColumn.Sap:
                        headers.Add("SAP");
                        break;
                    case StockExportColumn.SapPredecessor:
                        headers.Add("SAP Predecessor");
                        break;
                }
            }

            csvDoc.AddRow(headers.ToArray());

            // Sorting by category first lets the grouping check compare each item only with the
            // category of the row before it.
            var exportables = UnitDataProvider.GetExportableItems<IExportable>().OrderBy(i => i.ProductCategory).ThenBy(i => i.ProductName);

            try
            {
                // The loop starts at Unspecified, so with grouping on, leading items of category
                // Unspecified get an empty category cell.
                var currCategory = ProductCategories.Unspecified;

                foreach (var exportable in exportables)
                {
                    var data = new List<object>();

                    string category;
                    // With GroupCategories, the sorted items A1, A2, B1 show category text on A1
                    // and B1 only; without the flag every row shows it.
                    if (exportable.ProductCategory != currCategory || !options.HasFlag(StockExportOptions.GroupCategories))
                    {
                        // The key is "ProductCategory_" followed by the enum name, for example
                        // "ProductCategory_Unspecified".
                        category = rm.GetString("ProductCategory_" + exportable.ProductCategory);
                        currCategory = exportable.ProductCategory;
                    }
                    else
                    {
                        category = string.Empty;
                    }

                    var elementSharedData = exportable as ElementSharedData;

                    // Archived elements are skipped unless ArchivedElements is set, and items that
                    // are not ElementSharedData are never filtered here.
                    if ( elementSharedData != null 
                        && !options.HasFlag(StockExportOptions.ArchivedElements) 
                        && elementSharedData.Archive != ArchiveStatus.Default) 
                        continue;
                    
                    
                        foreach (var col in columns)
                    {
                        switch (col)
                        {
                            case StockExportColumn.None:
                                // Here continue moves on to the next column and adds no cell.
                                continue;
                            case StockExportColumn.Category:
                                data.Add(category);
                                break;
                            case StockExportColumn.ProductCode:
                                data.Add(exportable.ProductCode);
                                break;
                            case StockExportColumn.Name:
                                data.Add(exportable.ProductName);
                                break;
                            case StockExportColumn.Description:
                                // The cell holds the full name only where it differs from the
                                // product name, and it stays empty for items that are not
                                // ElementSharedData.
                                data.Add(elementSharedData != null
                                    ? elementSharedData.FullName != exportable.ProductName
                                          ? elementSharedData.FullName
                                          : ""
                                    : "");

                                break;
                            case StockExportColumn.Predecessor:
                                // The result is null both for items that are not ElementSharedData
                                // and when no predecessor exists, and either case gives an empty
                                // cell.
                                var pre = elementSharedData?.GetPredecessor();
                                if (pre != null)
                                    data.Add(pre.ProductName);
                                else
                                    data.Add("");
                                break;
                            case StockExportColumn.Sap:
                                data.Add(exportable.Sap);
                                break;
                            case StockExportColumn.SapPredecessor:
                                data.Add(exportable.SapPredecessor);
                                break;
                        }
                    }

                    csvDoc.AddRow(data.ToArray());
                }
            }
            catch
            {
                // Any exception while building the item rows discards the partial document, and
                // the method returns null instead of rethrowing.
                return null;
            }

            return csvDoc;
        }

        public CsvDocument CreateCsv()
        {
            // Keeps archived elements and shows each category name once per group.
            return CreateCsv(StockExportOptions.ArchivedElements | StockExportOptions.GroupCategories,
                StockExportColumn.ProductCode,
                StockExportColumn.Category,
                StockExportColumn.Name, StockExportColumn.Description,
                StockExportColumn.Predecessor);
        }

        public CsvDocument CreateForSapTool()
        {
            // Quoted cells, with the category on every row and archived elements left out.
            return CreateCsv(StockExportOptions.AddQuotes,
                StockExportColumn.Category,
                StockExportColumn.ProductCode,
                StockExportColumn.Name,
                StockExportColumn.Sap,
                StockExportColumn.SapPredecessor);
        }
    }
}
