/*
 * Three implicitly numbered states: NotConnected (0), Connected (1) and ConnectRequested (2).
 */
namespace Misaro.Dialogs
{
    public enum PortMappingItemConnectionState
    {
        NotConnected,
        Connected,
        ConnectRequested
    }
}
