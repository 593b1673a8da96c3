using System.Linq;
using System.Net.NetworkInformation;

namespace Common
{
    public static class SerialNumber
    {
        /// <summary>
        /// The MAC address of the first working network interface that is not the loopback, as hex digits; empty if none
        /// </summary>
        public static string GetMacAddress()
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback && x.GetPhysicalAddress().GetAddressBytes().Length > 0)
                .OrderByDescending(x => x.OperationalStatus == OperationalStatus.Up)
                .FirstOrDefault();
            return nic?.GetPhysicalAddress().ToString() ?? string.Empty;
        }
    }
}
