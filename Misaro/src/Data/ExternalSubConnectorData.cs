using Misaro.Properties;

namespace Misaro.Data
{
    /// <summary>
    /// Palette data of the external sub connector, which continues one pipe on another floor
    /// through a counterpart there. It is no price list product.
    /// </summary>
    public class ExternalSubConnectorData : ElementSharedData
    {
        public ExternalSubConnectorData()
        {
            ShortName = Resources.Translation_ExternalSubConnector;
            ImageSource = KlimaConfig.BranchingImagesDir + "ExternalSubConnector.png";
            ImageSourceHi = KlimaConfig.BranchingImagesHiResDir + "ExternalSubConnector.png";
        }

        public override ProductCategories ProductCategory => ProductCategories.ExternalConnectors;

        public override bool IsPlottableElement => true;

        protected override string GetProductName() => ShortName;
    }
}
