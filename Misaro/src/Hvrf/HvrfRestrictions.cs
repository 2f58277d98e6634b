/*
 * Rules for Hbc masters: a second master is required once the outdoor unit's Code reaches 400,
 * unless any BC carries one of the two listed device names.
 */
namespace Misaro.Hvrf
{
    using System.Linq;

    using Misaro.Data;

    public static class HvrfRestrictions
    {
        public const double MaxDistanceBetweenMasterHbcs = 40;
        public const int SecondMasterRequiredCapacity = 400;

        public static bool SecondMasterRequired(OutdoorUnitData unitProperties, System.Collections.Generic.IEnumerable<BCData> bcs)
        {
            if (bcs.Any(bc => string.Equals(bc.DeviceName, "CMB-WM350F-AA") || string.Equals(bc.DeviceName, "CMB-WM500F-AA")))
            {
                return false;
            }

            return unitProperties.Code >= SecondMasterRequiredCapacity;
        }
    }
}
