namespace Misaro.Data
{
    /// <summary>
    /// Represents an option of the remote control price list, such as an adapter, a sensor or a
    /// power unit. Its category comes from its option group.
    /// </summary>
    public class ControllerItem : ElementSharedData
    {
        private readonly ProductCategories _productCategory;
        private readonly string _name;

        public ControllerItem(ProductCategories productCategory, string name)
        {
            _productCategory = productCategory;
            _name = name;
            ShortName = name;
        }

        public string Description { get; set; }

        public override ProductCategories ProductCategory => _productCategory;

        public override bool IsPlottableElement => false;

        protected override string GetProductName() => _name;
    }
}
