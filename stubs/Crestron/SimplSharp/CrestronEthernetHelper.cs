// Stand-in for the Crestron SIMPL# runtime (not available here): the Ethernet settings, read from this machine.
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    /// <summary>The kinds of network adapter.</summary>
    public enum EthernetAdapterType
    {
        /// <summary>The LAN adapter.</summary>
        ETHERNET_LAN_ADAPTER
    }

    /// <summary>Reads the Ethernet settings.</summary>
    public static class CrestronEthernetHelper
    {
        /// <summary>The settings that can be read.</summary>
        public enum ETHERNET_PARAMETER_TO_GET
        {
            /// <summary>The MAC address.</summary>
            GET_MAC_ADDRESS,
            /// <summary>The first DNS server.</summary>
            GET_PRIMARY_DNS_SERVER
        }

        /// <summary>Reads a setting of this machine's first non-loopback adapter, whatever the id.</summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapterId)
        {
            if (parameter == ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS)
            {
                var bytes = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                    .FirstOrDefault(b => b.Length > 0) ?? new byte[6];
                return string.Join(":", bytes.Select(b => b.ToString("x2")));
            }

            // The first nameserver line of the resolver configuration is the primary DNS server.
            var line = File.Exists("/etc/resolv.conf")
                ? File.ReadAllLines("/etc/resolv.conf").FirstOrDefault(l => l.Trim().StartsWith("nameserver"))
                : null;
            var parts = (line ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 1 ? parts[1] : "0.0.0.0";
        }

        /// <summary>There is only adapter 0.</summary>
        public static short GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType type) => 0;
    }
}
