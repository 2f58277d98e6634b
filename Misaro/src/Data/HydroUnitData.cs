namespace Misaro.Data
{
    /// <summary>
    /// Represents the price list data of a hydro unit, which some Y outdoor units require.
    /// </summary>
    public class HydroUnitData : ElementSharedData
    {
        public HydroUnitData(string name)
        {
            // FullName equals the name, which is how outdoor units find their hydro unit.
            ShortName = name;
        }

        public string Image
        {
            set
            {
                ImageSource = KlimaConfig.HydroImagesDir + value;
                ImageSourceHi = KlimaConfig.HydroImagesHiResDir + value;
            }
        }

        /// <summary> Product Category: Hydro unit. </summary>
        public override ProductCategories ProductCategory => ProductCategories.HydroUnits;

        public override bool IsPlottableElement => true;

        protected override string GetProductName() => ShortName;
    }
}
