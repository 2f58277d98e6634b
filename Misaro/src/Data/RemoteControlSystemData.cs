/*
 * Describes a system remote control as a plottable product in the system RC category. Name and bus
 * flag are fixed at construction; the remaining settings are open for later assignment.
 */
namespace Misaro.Data
{
    public class RemoteControlSystemData : ElementSharedData
    {
        public string RCName { get; private set; }

        public string Description { get; set; }

        public uint AdressableUnits { get; set; }

        public bool Bus { get; private set; }

        public string RCTimer { get; set; }

        public double MNetPoints { get; internal set; }

        public string PowerUnitId { get; set; }

        public string ExpansionControllerId { get; set; }

        public string SType { get; set; }

        public SystemControlOptions SystemControlOptions { get; set; }

        public static RemoteControlSystemData Empty => new RemoteControlSystemData("Undefined", false);

        public RemoteControlSystemData(string name, bool bus)
        {
            RCName = name;
            ShortName = name;
            Bus = bus;
            // Both image paths are built from the name, so a name X points to X.jpg in the normal
            // and high-resolution directories, and Empty points to Undefined.jpg.
            ImageSource = KlimaConfig.SystemRemoteControlImagesDir + name + ".jpg";
            ImageSourceHi = KlimaConfig.SystemRemoteControlImagesHiResDir + name + ".jpg";
        }

        public override ProductCategories ProductCategory => ProductCategories.SystemRCs;

        public override bool IsPlottableElement => true;

        protected override string GetProductName() => RCName;

        public override string ToString()
        {
            // Produces, for example, "Name, P.Code: " followed by the product code.
            return $"{RCName}, P.Code: {ProductCode}";
        }
    }

}
