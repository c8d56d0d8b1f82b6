/*
 * Classifies API call failures; members start at 1, leaving zero unnamed.
 */
namespace Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;

public enum VultrApiFailureKind
{
    Unexpected = 1,

    RateLimited,

    ServerError,

    Unreachable,

    TimedOut,

    Unsettled
}
