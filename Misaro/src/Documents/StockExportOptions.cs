/*
 * Combinable bit flags for stock export, written in hex, where None (0x0000) sets no flag.
 */
using System;

namespace Misaro.Documents
{
    [Flags]
    public enum StockExportOptions
    {
        None = 0x0000,
        ArchivedElements = 0x0001,
        AddQuotes = 0x0002,
        GroupCategories = 0x0004,

    }
}
