using Hostpanel.Sdk.Plugins.Results;

using Renrelia.Hostpanel.Plugins.Vultr.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Vultr.Domain;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Exceptions;

using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Enums;
using PanelService = Hostpanel.Sdk.Plugins.Provisioning.PanelService;

namespace Renrelia.Hostpanel.Plugins.Vultr.Application;

/// <summary>The shared first step of every action on an existing service: find and validate its
///   instance.</summary>
/// <remarks>
///   <para>Every instance-management verb loads the same way — validate the stored reference, consult
///   Vultr, map the outcome to a panel result, guard against acting on an unsettled instance.
///   Keeping that here means every refusal those verbs share resolves to exactly one wording.</para>
/// </remarks>
internal static class VultrInstanceAccess
{
    /// <summary>Loads a service's instance, refusing a service without a reference of the shape the
    ///   API issues.</summary>
    /// <remarks>
    ///   <para>A service with no reference, or one carrying something other than a Vultr token, is
    ///   not linked to anything Vultr holds, and is reported as not found without a request.</para>
    /// </remarks>
    public static Task<VultrResult<VultrInstance>> LoadAsync(IVultrApi api, PanelService service, CancellationToken ct)
    {
        // The reference must be a 36-character hyphenated non-empty token. A service never
        // provisioned, or one whose stored reference is malformed, costs no request, and nothing
        // else reaches the request path.
        if (!VultrReferences.TryParse(service.ProvisioningRef, out var instanceId))
        {
            // This completed task keeps the method non-async. It is reported as NotFound rather
            // than refused, so ActionFor maps it to PanelActionResult.NotFound.
            return Task.FromResult(VultrResult<VultrInstance>.Fail(VultrFailure.NotFound));
        }

        // The API's task is returned without awaiting. Its failures and cancellation surface where
        // the caller awaits, and this frame never appears.
        return api.GetInstanceAsync(instanceId, ct);
    }

    /// <summary>The panel outcome of a loading failure.</summary>
    /// <returns>The failure as a panel result.</returns>
    /// <remarks>
    ///   <para>A missing instance is reported as not found, an unfinished operation as pending, and
    ///   every other failure as a refusal.</para>
    /// </remarks>
    public static PanelActionResult ActionFor(VultrFailure failure) => failure switch
    {
        VultrFailure.NotFound => PanelActionResult.NotFound(),
        VultrFailure.Unfinished => PanelActionResult.Pending(),
        _ => PanelActionResult.Refused(VultrErrors.ToRefusal(failure))
    };

    /// <summary>The panel outcome of an answer — the caller's own outcome when the answer carries no
    ///   failure, or the failure's outcome otherwise.</summary>
    public static PanelActionResult ActionFor(VultrResult result, PanelActionResult onSuccess) =>
        result.Failure is not { } failure ? onSuccess : ActionFor(failure);

    /// <summary>The same mapping for a query that produced a value when it succeeded.</summary>
    public static ValueResult<T, PanelRefusalReason> ValueFor<T>(VultrFailure failure) where T : class =>
        failure == VultrFailure.NotFound
            ? ValueResult<T, PanelRefusalReason>.NotFound()
            : ValueResult<T, PanelRefusalReason>.Refused(VultrErrors.ToRefusal(failure));

    /// <summary>The refusal for an action on a suspended service.</summary>
    public static PanelActionResult Suspended() => PanelActionResult.Refused(PanelRefusalReason.ServiceSuspended);
    /// <summary>The typed query result of <see cref="Suspended" />.</summary>
    public static ValueResult<T, PanelRefusalReason> Suspended<T>() where T : class =>
        ValueResult<T, PanelRefusalReason>.Refused(PanelRefusalReason.ServiceSuspended);

    /// <summary>Refuses to answer while Vultr is still deciding what an instance is doing.</summary>
    /// <exception cref="VultrApiException">The instance's state admits no answer either way.</exception>
    /// <remarks>
    ///   <para>An instance that is changing state, or whose state is unknown, is refused rather than
    ///   guessed at.</para>
    /// </remarks>
    public static void RequireSettled(VultrInstance instance)
    {
        // An unsettled instance raises an exception instead of returning a result, so a verb that
        // calls this cannot go on to act.
        if (!instance.IsSettled)
        {
            // This is an exception rather than a VultrFailure, so callers must catch
            // VultrApiException to see it. The two-argument constructor gives the message "Vultr:
            // the instance is changing state or its state is unknown."
            throw new VultrApiException(VultrApiFailureKind.Unsettled, "the instance is changing state or its state is unknown");
        }
    }
}
