using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace WebPortal.Common.Extensions
{
    public static class IPAddressExtensions
    {
        /// <summary>
        /// IPv4 10/8, 172.16/12, 192.168/16; IPv6 unique-local and link-local. False for null.
        /// </summary>
        public static bool IsPrivate(this IPAddress address)
        {
            if (address == null)
            {
                return false;
            }
            address = Unmapped(address);
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return address.IsIPv6UniqueLocal || address.IsIPv6LinkLocal;
            }

            var bytes = address.GetAddressBytes();
            return bytes[0] == 10 || (bytes[0] == 172 && (bytes[1] & 0xF0) == 16) || (bytes[0] == 192 && bytes[1] == 168);
        }

        /// <summary>
        /// Same subnet by the mask of the local interface that holds this address. False for null,
        /// or when no local interface holds it.
        /// </summary>
        public static bool IsInSameSubnet(this IPAddress address, IPAddress other)
        {
            if (address == null || other == null)
            {
                return false;
            }

            var local = Unmapped(address).GetAddressBytes();
            var remote = Unmapped(other).GetAddressBytes();
            if (local.Length != remote.Length)
            {
                return false;
            }

            // Bytes, not Equals: a link-local address also carries its scope id.
            var unicast = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
                .FirstOrDefault(information => information.Address.GetAddressBytes().SequenceEqual(local));
            if (unicast == null)
            {
                return false;
            }

            for (var bit = 0; bit < unicast.PrefixLength; bit++)
            {
                var mask = 0x80 >> (bit % 8);
                if ((local[bit / 8] & mask) != (remote[bit / 8] & mask))
                {
                    return false;
                }
            }
            return true;
        }

        // An IPv4 client of a dual-stack socket, ::ffff:a.b.c.d, as plain IPv4.
        private static IPAddress Unmapped(IPAddress address)
        {
            return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        }
    }
}
