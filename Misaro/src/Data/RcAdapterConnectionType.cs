/*
 * Internal enum with two implicitly numbered values: Cable (0) and WiFi (1).
 */
namespace Misaro.Data
{
    internal enum RcAdapterConnectionType
    {
        Cable,
        WiFi
    }
}
