/*
 * Holds refrigerant pipe sizes as exportable products and maps capacity codes to pipe diameters.
 * The first read of AllPipes builds a static catalogue of liquid and gas pipes with their product
 * codes, and FindPipe searches it by type and diameter. The static selectors turn a capacity code
 * into a diameter by fixed thresholds. Every non-zero diameter they return is in the catalogue for
 * the matching type, so FindPipe can resolve it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Misaro.Data
{
    /// <summary>
    /// Describes the dimensions(capacity) of refrigerant pipes
    /// </summary>
    public class PipeData : IExportable
    {
        public int Diameter;

        public PipeTypes PipeType;

        static List<PipeData> _allPipes;

        /// <summary>
        /// Default product code that initPipe overwrites for catalogue entries; instances made
        /// directly with the constructor keep it.
        /// </summary>
        protected string _productCode = "000000";
        protected double _price = 0;

        public PipeData(PipeTypes pipeType, int pipePiameter)
        {
            PipeType = pipeType;
            Diameter = pipePiameter;
        }

        #region IExportable

        /// <summary>
        /// Implemented explicitly, so the code and price can only be read or set through an
        /// IExportable reference.
        /// </summary>
        string IExportable.ProductCode { get => _productCode; set { _productCode = value; } }

        /// <summary>
        /// For example, Diameter 12 gives "d12 (1m)".
        /// </summary>
        string IExportable.ProductName => $"d{Diameter} (1m)";

        /// <summary>
        /// Only Liquid maps to LiquidPipes; every other pipe type is exported as a gas pipe.
        /// </summary>
        ProductCategories IExportable.ProductCategory => PipeType == PipeTypes.Liquid ? ProductCategories.LiquidPipes : ProductCategories.GasPipes;

        public string Sap => "";

        public string SapPredecessor => "";

        double IExportable.Price { get => _price; set { _price = value; } }

        public IEnumerable<IExportable> AccessoryItems => Enumerable.Empty<IExportable>();

        /// <summary>
        /// The item is discarded, so AccessoryItems stays empty.
        /// </summary>
        public void AddAccessoryItem(IExportable item)
        {
        }

        #endregion

        //All available pipe dimensions
        public static List<PipeData> AllPipes
        {
            get
            {
                // The list is built once and the same instance is returned afterwards, so changes
                // made to it by one caller are seen by every later caller, including FindPipe.
                if (_allPipes == null)
                {
                    _allPipes = new List<PipeData>();
                    initPipe(PipeTypes.Liquid, 6, 1);
                    initPipe(PipeTypes.Liquid, 10, 2);
                    initPipe(PipeTypes.Liquid, 12, 3);
                    initPipe(PipeTypes.Liquid, 16, 4);
                    initPipe(PipeTypes.Liquid, 18, 5);

                    initPipe(PipeTypes.Gas, 12, 6);
                    initPipe(PipeTypes.Gas, 16, 7);
                    initPipe(PipeTypes.Gas, 18, 8);
                    initPipe(PipeTypes.Gas, 22, 9);
                    initPipe(PipeTypes.Gas, 28, 10);
                    initPipe(PipeTypes.Gas, 35, 11);
                    initPipe(PipeTypes.Gas, 42, 12);

                }
                return _allPipes;
            }
        }

        private static void initPipe(PipeTypes pipeType, int pipePiameter, int iProductCode)
        {
            // The product code is "#00" followed by 7000 plus the index, so index 1 gives
            // "#007001" and index 12 gives "#007012".
            _allPipes.Add(new PipeData(pipeType, pipePiameter) { _productCode = $"#00{7000 + iProductCode}" });
        }

        public static PipeData FindPipe(PipeTypes pipeType, int pipePiameter)
        {
            // Returns null when nothing matches, for example for the 0 returned by the T-piece
            // selectors.
            return AllPipes.FirstOrDefault(pd => pd.PipeType == pipeType && pd.Diameter == pipePiameter);
        }

        #region Pipe diameters
        /// <summary>
        /// The thresholds are inclusive upper bounds: 300 gives 10, 350 gives 12, 650 gives 16, and
        /// 651 or more gives 18.
        /// </summary>
        public static int GetDiameterLiquidBetweenBranches(uint capacityCode)
        {
            if (capacityCode <= 300)
            {
                return 10;
            }
            else if (capacityCode <= 400)
            {
                return 12;
            }
            else if (capacityCode <= 650)
            {
                return 16;
            }
            else
            {
                return 18;
            }
        }

        /// <summary>
        /// Examples: 140 gives 16, 250 gives 22, 700 gives 35, and anything above 800 gives 42.
        /// </summary>
        public static int GetDiameterGasBetweenBranches(uint capacityCode)
        {
            if (capacityCode <= 140)
            {
                return 16;
            }
            else if (capacityCode <= 200)
            {
                return 18;
            }
            else if (capacityCode <= 300)
            {
                return 22;
            }
            else if (capacityCode <= 650)
            {
                return 28;
            }
            else if (capacityCode <= 800)
            {
                return 35;
            }
            else
            {
                return 42;
            }
        }

        /// <summary>
        /// Same steps as the liquid between-branches selector, but capped at 16: anything above 400
        /// gives 16.
        /// </summary>
        public static int GetDiameterLiquidMasterSlaveBC(uint capacityCodeAllIndoorUnitsOnSlave)
        {
            if (capacityCodeAllIndoorUnitsOnSlave <= 300)
            {
                return 10;
            }
            else
            if (capacityCodeAllIndoorUnitsOnSlave <= 400)
            {
                return 12;
            }
            else
            {
                return 16;
            }
        }

        /// <summary>
        /// The thresholds are inclusive: up to 200 gives 18, 201 to 300 gives 22, and above that
        /// gives 28.
        /// </summary>
        public static int GetDiameterGasMasterSlaveBC(uint capacityCodeAllIndoorUnitsOnSlave)
        {
            if (capacityCodeAllIndoorUnitsOnSlave <= 200)
            {
                return 18;
            }
            if (capacityCodeAllIndoorUnitsOnSlave <= 300)
            {
                return 22;
            }
            else
            {
                return 28;
            }
        }

        /// <summary>
        /// Up to 200 gives 16, 201 to 350 gives 18, and more gives 22.
        /// </summary>
        public static int GetDiameterGasHighMasterSlaveBC(uint capacityCodeAllIndoorUnitsOnSlave)
        {
            if (capacityCodeAllIndoorUnitsOnSlave <= 200)
            {
                return 16;
            }
            if (capacityCodeAllIndoorUnitsOnSlave <= 350)
            {
                return 18;
            }
            else
            {
                return 22;
            }
        }

        /// <summary>
        /// Only codes up to 140 get a size; larger codes return 0, which matches no catalogue
        /// entry.
        /// </summary>
        public static int GetDiameterLiquid_BC_TPiece(uint capacityCodeTPiece)
        {
            if (capacityCodeTPiece <= 140)
            {
                return 10;
            }
            else
            {
                return 0;
            }

        }

        public static int GetDiameterGas_BC_TPiece(uint capacityCodeTPiece)
        {
            if (capacityCodeTPiece <= 140)
            {
                return 16;
            }
            else
            {
                return 0;
            }
        }

        #endregion

        /// <summary>
        /// Liquid sizes step up to the next catalogue liquid size and round up any value in
        /// between: 6 gives 10, 11 gives 16, 16 gives 18. A diameter of 18 or more, and every gas
        /// diameter, comes back unchanged.
        /// </summary>
        public static int GetNextIncreasedDiameterSize(PipeTypes pipeType, int diameter)
        {
            if (pipeType == PipeTypes.Liquid)
            {
                if (diameter <= 6) return 10;
                if (diameter <= 10) return 12;
                if (diameter <= 12) return 16;
                if (diameter <= 16) return 18;
            }
            return diameter;
        }
    }
}
