/*
 * Combinable bit flags for export, where None (0) sets no flag.
 */
using System;

namespace Misaro.Documents
{
    [Flags]
    public enum ExportOptions
    {
        None = 0,
        Indents = 1,
        Categories = 2,
        Notes = 4,
        TPieces = 8,
        Crm = 16
    }
}
