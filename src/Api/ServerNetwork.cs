/*
 * Lists the server's IPv4 addresses with their subnet details. List walks all interfaces, skipping
 * those that are down or loopback, takes each one's first usable IPv4 gateway and emits one
 * NetworkAdapterInfo per non-loopback IPv4 unicast address. FillRange derives mask, prefix,
 * network and host range by treating address and mask as 32-bit numbers. An error on one interface
 * skips only that interface.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DormeLor.Api.Models;

namespace DormeLor.Api
{
    /// <summary>
    /// Přehled síťových rozhraní serveru s výpočtem adresního rozsahu – pro kontrolu
    /// konfigurace (na jakém rozhraní poslouchat, jestli klient sedí do stejné sítě).
    /// </summary>
    public static class ServerNetwork
    {
        public static List<NetworkAdapterInfo> List()
        {
            var result = new List<NetworkAdapterInfo>();
            NetworkInterface[] adapters;
            // If the interface list cannot be read, an empty list is returned instead of an error.
            try { adapters = NetworkInterface.GetAllNetworkInterfaces(); }
            catch { return result; }

            foreach (NetworkInterface ni in adapters)
            {
                try
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                    IPInterfaceProperties props = ni.GetIPProperties();
                    if (props == null) continue;

                    string gateway = "";
                    foreach (GatewayIPAddressInformation g in props.GatewayAddresses)
                    {
                        if (g == null || g.Address == null) continue;
                        if (g.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (g.Address.Equals(IPAddress.Any)) continue;
                        gateway = g.Address.ToString();
                        break;
                    }

                    foreach (UnicastIPAddressInformation ua in props.UnicastAddresses)
                    {
                        if (ua == null || ua.Address == null) continue;
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (IPAddress.IsLoopback(ua.Address)) continue;

                        var info = new NetworkAdapterInfo
                        {
                            Name = ni.Name,
                            Address = ua.Address.ToString(),
                            Gateway = gateway
                        };
                        // A missing mask leaves the range fields unset, but the entry is still
                        // added.
                        FillRange(info, ua.Address, SafeMask(ua));
                        result.Add(info);
                    }
                }
                catch
                {
                    // jedno rozbité rozhraní nemá shodit celý přehled
                }
            }

            return result;
        }

        // IPv4Mask na některých platformách padá nebo vrací null -> bereme to jako bez masky
        private static IPAddress SafeMask(UnicastIPAddressInformation ua)
        {
            try { return ua.IPv4Mask; }
            catch { return null; }
        }

        private static void FillRange(NetworkAdapterInfo info, IPAddress address, IPAddress mask)
        {
            if (mask == null) return;

            uint a = ToUInt(address);
            uint m = ToUInt(mask);
            // A zero mask (/0) is likewise left without range fields.
            if (m == 0) return;

            uint network = a & m;
            uint broadcast = network | ~m;

            int prefix = 0;
            // Counts leading one bits and stops at the first zero, so a non-contiguous mask yields
            // only its leading run.
            for (uint bit = 0x80000000; bit != 0 && (m & bit) != 0; bit >>= 1) prefix++;

            info.Mask = mask.ToString();
            info.PrefixLength = prefix;
            info.Network = ToIp(network) + "/" + prefix.ToString(CultureInfo.InvariantCulture);

            // For /31 and /32 there is no network or broadcast address to exclude, so the whole
            // range counts as hosts; e.g. a /32 reports first and last host equal to the address.
            if (prefix >= 31)
            {
                info.FirstHost = ToIp(network);
                info.LastHost = ToIp(broadcast);
            }
            else
            {
                info.FirstHost = ToIp(network + 1);
                info.LastHost = ToIp(broadcast - 1);
            }
        }

        /// <summary>
        /// Big-endian: the first octet goes to the top byte, so numeric order matches address
        /// order.
        /// </summary>
        private static uint ToUInt(IPAddress a)
        {
            byte[] b = a.GetAddressBytes();
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }

        private static string ToIp(uint v)
        {
            return new IPAddress(new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v })
                .ToString();
        }
    }
}
