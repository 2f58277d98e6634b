using Misaro.Data.Helpers;

namespace Misaro.Data
{
    /// <summary>
    /// Represents the price list data of a branch box, which splits one pipe from the outdoor unit
    /// to up to NumPorts indoor units.
    /// </summary>
    public class BranchBoxData : ElementSharedData
    {
        public BranchBoxData(string name, uint ports)
        {
            DeviceName = name;
            ShortName = name;
            NumPorts = ports;
        }

        public string DeviceName { get; private set; }

        public uint NumPorts { get; private set; }

        public string Image
        {
            set
            {
                ImageSource = KlimaConfig.BranchingImagesDir + value;
                ImageSourceHi = KlimaConfig.BranchingImagesHiResDir + value;
            }
        }

        public double DefaultInstallationHeight
        {
            // Same default height as ceiling-type indoor units.
            get { return -1; }
        }

        /// <summary>
        /// The inlet takes one fixed size for every box, whatever its outlets: liquid 10, gas 16, no
        /// gas high.
        /// </summary>
        public DiameterSet PortToAncestorDimensions => new DiameterSet(10, 16);

        /// <summary> Product Category: Branch box. </summary>
        public override ProductCategories ProductCategory => ProductCategories.BranchBoxes;

        public override bool IsPlottableElement => true;

        protected override string GetProductName() => DeviceName;
    }
}
