/*
 * Keeps a shared static list of T-pieces and picks one by outdoor unit series and capacity code.
 * The list starts empty and the lookups only read it. The name lookup wraps the data lookup and
 * returns an empty string when no T-piece fits.
 */
using System.Collections.Generic;
using System.Linq;

namespace Misaro.Data
{
    public class TPieceSharedData : ElementSharedData
    {
        //The T-pieces we can choose from
        public static List<TPieceSharedData> AllTpieces = new List<TPieceSharedData>();

        /// <summary>
        /// Static flag shared by all T-pieces and not read by the shown code.
        /// </summary>
        public static bool IsThirdParty = false;

        public string DeviceName { get; private set; }

        public uint MaxCapacityCode { get; private set; }

        public OutdoorUnitSeries Series { get; private set; }

        public override ProductCategories ProductCategory => ProductCategories.TPieces;

        public override bool IsPlottableElement => false;

        protected override string GetProductName() => DeviceName;

        public TPieceSharedData(string tpName, uint maxCapacityCode, OutdoorUnitSeries series)
        {
            DeviceName = tpName;
            ShortName = tpName;
            MaxCapacityCode = maxCapacityCode;
            Series = series;
            Price = 0;
            ImageSource = KlimaConfig.BranchingImagesDir + "Branch.png";
            ImageSourceHi = KlimaConfig.BranchingImagesHiResDir + "Branch.png";
        }

        public static TPieceSharedData GetTPieceDataFromCapacityCode(OutdoorUnitSeries series, uint capacityCode)
        {
            // Sorting on a bool puts entries that are too small first, and the stable sort keeps
            // list order within each group. The loop therefore returns the first large-enough
            // entry, in list order, among the entries whose series flags include every flag of the
            // given series.
            var someTps = AllTpieces.Where(tp => tp.Series.HasFlag(series)).OrderBy(tp => tp.MaxCapacityCode >= capacityCode).ToList();
            foreach (TPieceSharedData tp in someTps)
            {
                if (tp.MaxCapacityCode != 0 && capacityCode <= tp.MaxCapacityCode)
                {
                    return tp;
                }
            }
            // An entry with MaxCapacityCode 0 is skipped by the loop and serves as the fallback
            // when no sized entry fits; the result is null when there is no such entry.
            return someTps.FirstOrDefault(tp => tp.MaxCapacityCode == 0);
        }

        public static string GetTPieceNameFromCapacityCode(OutdoorUnitSeries series, uint capacityCode)
        {
            var result = GetTPieceDataFromCapacityCode(series, capacityCode);
            return result == null ? "" : result.DeviceName;
        }
    }
}
