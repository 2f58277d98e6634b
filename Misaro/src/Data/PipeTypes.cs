namespace Misaro.Data
{
    // Do not change index or order of values. All indices are melted into the .ipx file.
    public enum PipeTypes
    {
        /// <summary>
        /// Liquid is 0, so an unassigned PipeTypes field reads as Liquid.
        /// </summary>
        Liquid = 0,
        Gas = 1,
        GasHigh = 2,
        Water = 3
    }
}
