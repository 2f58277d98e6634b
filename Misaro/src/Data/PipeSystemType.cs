namespace Misaro.Data
{
    // Do not change index or order of values. All indices are melted into the .ipx file.
    public enum PipeSystemType
    {
        /// <summary>
        /// As 0, Refrigerant is what an unset pipe system field reads as.
        /// </summary>
        Refrigerant = 0,
        Water = 1,
    }
}
