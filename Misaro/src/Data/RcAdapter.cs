namespace Misaro.Data
{
    /// <summary>
    /// A catalogue element tagged "RcAdapter", which connects a remote control of one series to a
    /// unit of another, by cable or WiFi.
    /// </summary>
    internal class RcAdapter
    {
        public RcAdapter(ElementSharedData element)
        {
            Element = element;
        }

        public ElementSharedData Element { get; private set; }

        public RcAdapterConnectionType AdapterConnectionType { get; set; }

        public LesSeries SourceSeries { get; set; }

        public LesSeries TargetSeries { get; set; }
    }
}
