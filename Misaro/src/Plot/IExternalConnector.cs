/*
 * Exposes a connector's ConnectionType behavior flags and the IPipe it returns as Connection.
 */
namespace Misaro.Plot
{
    public interface IExternalConnector
    {
        ConnectionType ConnectionBehavior { get; }
        IPipe Connection { get; }
    }
}
