namespace Misaro.Tracing
{
    public enum TracingCategories
    {
        /// <summary>
        /// Default category used by AddMessage without a category.
        /// The numbers are explicit, so reordering these lines keeps each value.
        /// </summary>
        Note = 0,
        Error = 1,
        Warning = 2,
        Debug = 3,
        PrintableNote = 4
    }
}
