/*
 * Produces consecutive IPv4 addresses from one static counter, varying only the last octet, which
 * Reset returns to 1.
 */
using System.Net;

namespace Misaro.Data.Helpers
{
  internal static class IpAddressHelper
  {
    private static byte _currentLastBlock = 1;

        public static IPAddress GetNextIpAddress()
    {
      byte oct1 = 192;
      byte oct2 = 168;
      byte oct3 = 1;
      byte oct4 = _currentLastBlock++;
      return new IPAddress(new[] { oct1, oct2, oct3, oct4 });
    }

        public static void Reset()
    {
      _currentLastBlock = 1;
    }
  }
}
