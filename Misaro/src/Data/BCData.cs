using System.Collections.Generic;

namespace Misaro.Data
{
    /// <summary>
    /// Represents the price list data of a BC controller: a standard, master or slave box with a
    /// number of ports to indoor units, in a refrigerant (Bc) or water (Hbc) system.
    /// </summary>
    public class BCData : ElementSharedData
    {
        // The names are stored in .ipx files, so do not rename the members.
        public enum BCDataType
        {
            Standard,
            Master,
            Slave
        }

        public enum BcSystemType
        {
            Bc,
            Hbc
        }

        private List<RefrigerantType> _refrigerants;

        /// <summary>
        /// Builds a new instance on every read, so changes made to one "Empty" box never reach
        /// another.
        /// </summary>
        public static BCData Empty => new BCData("Undefined", 0, BCDataType.Standard, BcSystemType.Bc);

        public BCData(string name, uint ports, BCDataType bcType, BcSystemType systemType)
        {
            DeviceName = name;
            // The short name always equals the device name.
            ShortName = name;
            NumPorts = ports;
            BCType = bcType;
            SystemType = systemType;
            // Defaults until the price list says otherwise: 80 per port, and every port at its
            // maximum for the whole box.
            MaxTotalIndoorUnitCapacityOnPort = 80;
            MaxTotalIndoorUnitCapacity = ports * MaxTotalIndoorUnitCapacityOnPort;
        }

        public string DeviceName { get; private set; }

        public uint NumPorts { get; private set; }

        public BCDataType BCType { get; private set; }

        public BcSystemType SystemType { get; private set; }

        public string Image
        {
            set
            {
                ImageSource = KlimaConfig.BcImagesDir + value;
                ImageSourceHi = KlimaConfig.BcImagesHiResDir + value;
            }
        }

        public double DefaultInstallationHeight
        {
            // Same default height as ceiling-type indoor units.
            get { return -1; }
        }

        public double MNetPoints => UnitDataProvider.GetMNetPoints(this);

        /// <summary>
        /// Water content of an HBC box in litres.
        /// </summary>
        public double WaterAmount { get; set; }

        public List<RefrigerantType> Refrigerants
        {
            get { return _refrigerants ?? (_refrigerants = new List<RefrigerantType>()); }
        }

        /// <summary>
        /// Outdoor capacity codes the box is made for. 0 means not limited.
        /// </summary>
        public uint MinOutdoorCapacity { get; set; }

        public uint MaxOutdoorCapacity { get; set; }

        public uint MaxTotalIndoorUnitCapacity { get; set; }

        public uint MaxTotalIndoorUnitCapacityOnPort { get; set; }

        /// <summary>
        /// A single unit above one port's capacity takes a joint that blocks a second port, so it
        /// may carry the capacity of two ports.
        /// </summary>
        public uint MaxSingleIndoorUnitCapacityOnPort => 2 * MaxTotalIndoorUnitCapacityOnPort;

        /// <summary> Product Category: BC controller. </summary>
        public override ProductCategories ProductCategory => ProductCategories.BCs;

        public override object ProductSubCategory => BCType;

        public override bool IsPlottableElement => true;

        protected override string GetProductName() => DeviceName;
    }
}
