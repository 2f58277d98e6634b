using Misaro.Properties;

namespace Misaro.Data
{
    /// <summary>
    /// Palette data of the external connector, which joins the pipes of a cycle across floors. It
    /// is no price list product.
    /// </summary>
    public class ExternalConnectorData : ElementSharedData
    {
        public ExternalConnectorData()
        {
            ShortName = Resources.Translation_ExternalConnector;
            ImageSource = KlimaConfig.BranchingImagesDir + "ExternalConnector.png";
            ImageSourceHi = KlimaConfig.BranchingImagesHiResDir + "ExternalConnector.png";
        }

        public override ProductCategories ProductCategory => ProductCategories.ExternalConnectors;

        public override bool IsPlottableElement => true;

        protected override string GetProductName() => ShortName;
    }
}
