namespace Misaro.Data
{
    // Attention:
    // After each change run UpdateIndoorUnitTypeEnumValues.ps1

    // Do not change index or order of values. All indices are melted into the .ipx file.
    public enum IndoorUnitTypes
    {
        /// <summary>
        /// Undefined values of this enum read as 0, so an unset field means Undetermined.
        /// </summary>
        Undetermined = 0,
        Channel = 1,
        Ceiling = 2,        // Ceiling cassette
        Ceiling2 = 3,       // Ceiling cassette two way
        Ceiling4 = 4,       // Ceiling cassette four way
        Box = 5,
        Wall = 6,
        Booster = 7,
        UnderCeiling = 8,
        ConnectionKit = 9,
        /// <summary>
        /// New types can only be appended after the last value, with the next free number.
        /// </summary>
        AirHandlingUnit = 10
    }
}
