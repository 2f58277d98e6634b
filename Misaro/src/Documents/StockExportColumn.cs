/*
 * Stock export column choices, implicitly numbered from None (0) to Description (7).
 */
namespace Misaro.Documents
{
    public enum StockExportColumn
    {
        None,
        Category,
        ProductCode,
        Name,
        Predecessor,
        Sap,
        SapPredecessor,
        Description
    }
}
