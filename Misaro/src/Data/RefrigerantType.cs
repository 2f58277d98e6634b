namespace Misaro.Data
{
    // Do not change index or order of values. All indices are melted into the .ipx file.
    public enum RefrigerantType
    {
        /// <summary>
        /// Undefined as 0 is what an unset refrigerant field reads as.
        /// </summary>
        Undefined = 0,
        R410A = 1,
        R32 = 2
    }
}
