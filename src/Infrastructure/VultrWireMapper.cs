/*
 * Turns deserialized Vultr answers into domain and SDK values. The single-record mappers feed the
 * page mappers, and each page pairs its mapped items with the next cursor from NextCursor and the
 * meta total. Instances are required, so a bad one throws and fails its whole page. Regions,
 * plans, images and snapshots that fail their checks are left out of the page instead. A non-empty
 * cursor that VultrPaging rejects also throws.
 */
using System;
using System.Globalization;
using System.Linq;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Vultr.Domain;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure;

/// <summary>
/// Maps Vultr’s wire format to Domain vocabulary. Pure functions. Wire types
/// never escape this namespace. A malformed record makes the map return null
/// (where the record is optional) or throws a classified error (where it is not).
/// </summary>
internal static class VultrWireMapper
{
    /// <summary>
    /// Exact layout for bandwidth day keys, so a key without a four-digit year and zero-padded
    /// month and day is skipped.
    /// </summary>
    private const string DayFormat = "yyyy-MM-dd";

    public static VultrInstance ToInstance(VultrInstanceWire? wire)
    {
        // Only the id and plan are mandatory; every other field falls back below to an empty
        // label, region or tag list, or OS id 0.
        if (wire is null || !VultrReferences.TryParse(wire.Id, out var id) || string.IsNullOrEmpty(wire.Plan))
        {
            throw new VultrApiException(
                VultrApiFailureKind.Unexpected,
                "the answer holds an instance without an id or a plan");
        }

        return new VultrInstance(
            id,
            wire.Label ?? string.Empty,
            VultrInstanceStatuses.Parse(wire.Status),
            VultrPowerStatuses.Parse(wire.PowerStatus),
            VultrServerStatuses.Parse(wire.ServerStatus),
            wire.Plan,
            wire.OsId ?? 0,
            wire.Region ?? string.Empty,
            wire.Tags ?? new(),
            VultrAddresses.Ipv4From(wire.MainIp),
            VultrAddresses.Ipv6From(wire.V6MainIp),
            VultrSizes.FromMegabytes(wire.Ram),
            VultrSizes.FromGigabytes(wire.Disk),
            VultrSizes.FromGigabytes(wire.AllowedBandwidth));
    }

    /// <summary>
    /// Keeps only days whose key parses exactly and whose outgoing count is present and not
    /// negative; other entries are skipped without failing the call.
    /// </summary>
    public static VultrBandwidth ToBandwidth(VultrBandwidthWire wire)
    {
        var days = new System.Collections.Generic.Dictionary<DateOnly, long>();

        foreach (var (day, entry) in wire.Bandwidth ?? [])
        {
            if (DateOnly.TryParseExact(day, DayFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) &&
                entry?.OutgoingBytes is { } bytes && bytes >= 0)
            {
                days[date] = bytes;
            }
        }

        return new VultrBandwidth(days);
    }

    public static VultrRootPassword ToPassword(VultrInstanceWire? wire)
    {
        var value = wire?.DefaultPassword;
        // An empty password becomes null, so callers handle one "no password" case.
        return new VultrRootPassword(string.IsNullOrEmpty(value) ? null : value);
    }

    public static VirtualServerPlan? ToPlan(VultrPlanWire wire, string region)
    {
        // A plan is kept only when its location list contains the region exactly; a null list
        // gives null, which is not true, so the plan is dropped.
        if (string.IsNullOrEmpty(wire.Id) || wire.Locations?.Contains(region) != true)
        {
            return null;
        }

        return new VirtualServerPlan(
            wire.Id,
            wire.VcpuCount,
            VultrSizes.FromMegabytes(wire.Ram),
            VultrSizes.FromGigabytes(wire.Disk));
    }

    public static VirtualServerImage? ToImage(VultrSystemWire wire)
    {
        // An image needs a positive id, a non-blank name and an installable family; failing any
        // check drops it.
        if (wire.Id is not { } id
            || id <= 0
            || string.IsNullOrWhiteSpace(wire.Name)
            || !VultrSystemFamilies.IsInstallable(wire.Family))
        {
            return null;
        }

        return new VirtualServerImage(VultrSystemIds.Format(id), wire.Name);
    }

    /// <summary>
    /// ToInstance is used unfiltered, so one instance without an id or plan throws and aborts the
    /// whole page.
    /// </summary>
    public static VultrPage<VultrInstance> ToInstancePage(VultrInstancesWire wire) => new(
        (wire.Instances ?? []).Select(ToInstance).ToList(),
        NextCursor(wire.Meta),
        wire.Meta?.Total);

    public static VirtualServerLocation? ToLocation(VultrRegionWire wire)
    {
        if (wire.Id is not { } code
            || !VultrRegions.IsValid(code)
            || string.IsNullOrWhiteSpace(wire.City))
        {
            return null;
        }

        // The country is kept only as two ASCII letters, upper-cased: "de" gives display
        // "Frankfurt, DE", while "DEU" gives a null country and the city alone.
        var country = wire.Country is { Length: 2 } iso && iso.All(char.IsAsciiLetter)
            ? iso.ToUpperInvariant()
            : null;

        var display = country is null ? wire.City : $"{wire.City}, {country}";
        return new VirtualServerLocation(code, display, country, wire.City, null);
    }

    public static VultrPage<VirtualServerLocation> ToLocationPage(VultrRegionsWire wire) => new(
        (wire.Regions ?? []).Select(ToLocation).OfType<VirtualServerLocation>().ToList(),
        NextCursor(wire.Meta),
        wire.Meta?.Total);

    /// <summary>
    /// Drops only null entries; unlike ToPlanPage, no region check applies here.
    /// </summary>
    public static VultrPage<VultrPlanWire> ToPlanWirePage(VultrPlansWire wire) => new(
        (wire.Plans ?? []).OfType<VultrPlanWire>().ToList(),
        NextCursor(wire.Meta),
        wire.Meta?.Total);

    /// <summary>
    /// Each plan is checked against the same region, and plans not offered there are left out.
    /// </summary>
    public static VultrPage<VirtualServerPlan> ToPlanPage(VultrPlansWire wire, string region) => new(
        (wire.Plans ?? []).Select(plan => ToPlan(plan, region)).OfType<VirtualServerPlan>().ToList(),
        NextCursor(wire.Meta),
        wire.Meta?.Total);

    public static VultrPage<VirtualServerImage> ToImagePage(VultrSystemsWire wire) => new(
        (wire.Systems ?? []).Select(ToImage).OfType<VirtualServerImage>().ToList(),
        NextCursor(wire.Meta),
        wire.Meta?.Total);

    public static VultrPage<VultrSnapshot> ToSnapshotPage(VultrSnapshotsWire wire) => new(
        (wire.Snapshots ?? []).Select(ToSnapshot).OfType<VultrSnapshot>().ToList(),
        NextCursor(wire.Meta),
        wire.Meta?.Total);

    private static VultrSnapshot? ToSnapshot(VultrSnapshotWire wire)
    {
        if (string.IsNullOrEmpty(wire.Id))
        {
            return null;
        }

        // A missing or unparseable creation time becomes null; a time without an offset is read as
        // UTC.
        DateTimeOffset? createdAt = DateTimeOffset.TryParse(
            wire.DateCreated, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
        return new VultrSnapshot(
            wire.Id,
            wire.Description ?? string.Empty,
            createdAt,
            wire.Size is { } size && size >= 0 ? size : null,
            VultrSnapshotStatuses.Parse(wire.Status));
    }

    /// <summary>
    /// An absent or empty next link marks the last page and yields null.
    /// </summary>
    private static string? NextCursor(VultrMetaWire? meta)
    {
        var cursor = meta?.Links?.Next;
        if (string.IsNullOrEmpty(cursor))
        {
            return null;
        }

        // An invalid cursor throws instead of being dropped, since dropping it would end paging
        // early without notice.
        if (!VultrPaging.IsValidCursor(cursor))
        {
            throw new VultrApiException(
                VultrApiFailureKind.Unexpected,
                "the answer holds a cursor the plugin cannot send back");
        }

        return cursor;
    }
}
