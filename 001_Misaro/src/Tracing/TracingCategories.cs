namespace Misaro.Tracing
{
    public enum TracingCategories
    {
        /// <summary>
        /// Default category used by AddMessage without a category.
        /// </summary>
        Note,
        Wtf,
        Error,
        Load
    }
}
