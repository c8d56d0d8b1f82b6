using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>The tags this plugin places on the instances it creates.</summary>
/// <remarks>
///   <para>The panel's local service row is the authority for ownership, but once an operation has
///   failed midway the tag the instance was created under is the independent proof that the
///   instance belongs to a panel service.</para>
/// </remarks>
public static class VultrTags
{
    /// <summary>Begins every tag this plugin writes.</summary>
    public const string ServicePrefix = "hostpanel-service-";

    /// <summary>The tag naming <paramref name="serviceId"/>'s panel service.</summary>
    /// <remarks>
    ///   <para>Invariant culture is essential: the tag is compared byte for byte against the one a
    ///   previous request wrote, and a culture-specific rendering would defeat that comparison.</para>
    /// </remarks>
    public static string ForService(int serviceId) => ServicePrefix + serviceId.ToString(CultureInfo.InvariantCulture);

    /// <summary>Reports whether an instance carrying these tags belongs to <paramref name="serviceId"/>.</summary>
    /// <remarks>Ordinal comparison: a tag is an identifier, and the same value must hold on the host
    ///   whatever its culture says about case.</remarks>
    public static bool IsOwnedBy(IReadOnlyList<string> tags, int serviceId) =>
        tags.Contains(ForService(serviceId), StringComparer.Ordinal);
}
