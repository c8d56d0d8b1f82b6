namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

using System.Linq;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// The unwrapping of the vendor’s addresses.
/// </summary>
public static class VultrAddresses
{
    private const int Ipv4DotCount = 3;

    private const char Ipv4Separator = '.';

    private const char Ipv6Separator = ':';

    /// <summary>
    /// The text as an IPv4 address in its normal form, or null when it is no dotted four-part IPv4 address or the
    /// unspecified address.
    /// </summary>
    public static string? Ipv4From(string? text)
    {
        // Exactly three dots are required because IPAddress.TryParse also accepts short forms such
        // as "10.1" or a bare number, which would become a different address.
        if (string.IsNullOrWhiteSpace(text) || text.Count(character => character == Ipv4Separator) != Ipv4DotCount) {
            return null;
        }

        return IPAddress.TryParse(text, out var address)
            && address.AddressFamily == AddressFamily.InterNetwork
            && !address.Equals(IPAddress.Any)
            ? address.ToString()
            : null;
    }

    public static string? Ipv6From(string? text)
    {
        // Text without a colon cannot be IPv6 and is refused before parsing.
        if (string.IsNullOrWhiteSpace(text) || !text.Contains(Ipv6Separator)) {
            return null;
        }

        return IPAddress.TryParse(text, out var address)
            && address.AddressFamily == AddressFamily.InterNetworkV6
            && !address.Equals(IPAddress.IPv6Any)
            ? address.ToString()
            : null;
    }
}
