/*
 * Instance states are numbered from 1, with Unknown as the last member.
 */
namespace Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;

public enum VultrInstanceStatus
{
    Active = 1,

    Pending,

    Suspended,

    Resizing,

    Unknown
}
