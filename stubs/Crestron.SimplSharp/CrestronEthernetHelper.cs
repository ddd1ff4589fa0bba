/*
 * Stand-in for the controller SDK's Ethernet helper: the MAC address of this machine's n-th
 * non-loopback network interface, as hex pairs separated by colons, empty when there is none.
 */
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    /// <summary>Stand-in for the controller's Ethernet parameters.</summary>
    public static class CrestronEthernetHelper
    {
        /// <summary>Parameters that can be read.</summary>
        public enum ETHERNET_PARAMETER_TO_GET { GET_MAC_ADDRESS }

        /// <summary>Returns the parameter of the adapter with the given number.</summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            NetworkInterface found = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Skip(adapter).FirstOrDefault();
            if (found == null) return string.Empty;
            return string.Join(":", found.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
        }
    }
}
