using Renrelia.Hostpanel.Plugins.Vultr.Domain;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure;

/// <summary>
/// What a wait ended with: the instance in the wanted state when it was reached, or, when
/// the time ran out, whether the change it waited for was ever seen to begin. What to do
/// with a wait that ran out is for each caller to say.
/// </summary>
internal sealed class VultrWait
{
    private readonly VultrInstance? _instance;
    private readonly bool _changeSeen;

    private VultrWait(VultrInstance? instance, bool changeSeen)
    {
        _instance = instance;
        _changeSeen = changeSeen;
    }

    /// <summary>
    /// Whether the instance was read in the state that was waited for.
    /// </summary>
    public bool IsReached => _instance is not null;

    /// <summary>
    /// Reaching the wanted state implies the change was seen, so this is always true.
    /// </summary>
    public static VultrWait Reached(VultrInstance instance) => new(instance, true);

    /// <summary>
    /// A wait that ran out without the wanted state, together with whether the change was
    /// ever seen to begin.
    /// </summary>
    public static VultrWait RanOut(bool changeSeen) => new(null, changeSeen);

    /// <summary>
    /// The instance in the wanted state, for a caller that cannot go on without it. A wait
    /// that ran out raises, naming whether the change was seen at all.
    /// </summary>
    public VultrInstance Require(string operation)
    {
        // A change that was seen means it began but did not finish; a change never seen means it
        // did not even begin before time ran out.
        return _instance ?? throw new VultrApiException(VultrApiFailureKind.Unsettled, operation,
            _changeSeen
                ? "the instance did not reach the wanted state in time"
                : "the instance did not show the change in time");
    }
}
