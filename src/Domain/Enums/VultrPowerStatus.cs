/*
 * Power states are numbered from 1, so an unset zero matches none.
 */
namespace Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;

public enum VultrPowerStatus
{
    Running = 1,

    Stopped,

    Unknown
}
