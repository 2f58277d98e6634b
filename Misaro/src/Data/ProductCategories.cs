namespace Misaro.Data
{
    // Hint:
    // These values are mega obsolete, because MEGA now bases on the name of these enums. However it
    // uses different names in MEGA so don't rename the enums without checking the effect of the renaming
    // on MEGA.
    // Best is to run UpdateProductCategoryEnumValues.ps1 after the change.

    // Do not change index or order of values. All indices are melted into the .ipx file.
    public enum ProductCategories
    {
        Unspecified = 0,
        IndoorUnits = 1,
        /// <summary>
        /// From here on each value is one more than the one before, e.g. OutdoorUnits is 2 and
        /// HydroUnits 25. Inserting a line shifts every number after it that .ipx files store.
        /// </summary>
        OutdoorUnits,
        MultiTPieces,
        TPieces,
        BCs,            // Indoor unit main BC controllers
        BCParts,
        SystemRCs,
        DeviceRCs,
        ExternalConnectors,
        LiquidPipes,
        GasPipes,
        Insulations,
        BusCables,
        PinCodes,
        PLC,
        PC,
        EID,
        OptionsMisc,
        Misc,
        UnitAccessories,
        IndoorUnitAccessories,
        OutdoorUnitAccessories,
        WaterPipes,
        BranchBoxes,      // Branch boxes /  Flow selector
        HydroUnits
    }
}
