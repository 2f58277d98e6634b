namespace Misaro.Data
{
    /// <summary>
    /// The power supply of a system remote control without a parent bus. It feeds the outer bus,
    /// so its M-Net points are negative.
    /// </summary>
    public class PowerUnit : SimplePlanElement, IMNetDevice
    {
        public PowerUnit(ElementSharedData data) : base(data)
        {
        }

        public double MNetPoints { get; set; }

        public BusType Bus => BusType.OuterBus;

        public uint CycleId { get; set; }
    }
}
