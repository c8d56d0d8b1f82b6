/*
 * Failure reasons are numbered from 1, so a default zero matches none.
 */
namespace Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;

public enum VultrFailure
{
    NotFound = 1,

    AccessDenied,

    Unfinished
}
