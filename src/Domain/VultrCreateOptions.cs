namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>The choices a creation makes besides the catalogue references.</summary>
public sealed record VultrCreateOptions(bool Backups, bool Ipv6)
{
    /// <summary>No backups, IPv6 on.</summary>
    public static VultrCreateOptions Default { get; } = new(Backups: false, Ipv6: true);
}
