namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

using System.Net;
using global::Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Exceptions;

/// <summary>
/// The decoding of a vendor response into something Domain can decide on.
/// </summary>
public static class VultrErrors
{
    /// <summary>
    /// Which vendor failure a response means, or none.
    /// </summary>
    /// <remarks>
    /// A failure is only classified when the status in the body matches the HTTP status.
    /// </remarks>
    public static VultrFailure? Classify(HttpStatusCode httpStatus, int? bodyStatus) =>
        bodyStatus != (int)httpStatus
            ? null
            : httpStatus switch {
                HttpStatusCode.NotFound => VultrFailure.NotFound,
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => VultrFailure.AccessDenied,
                _ => null
            };

    /// <summary>The Domain answer for a refusal this class classified as such.</summary>
    public static PanelRefusalReason ToRefusal(VultrFailure failure) => failure switch {
        VultrFailure.AccessDenied => PanelRefusalReason.AccessDenied,
        _ => throw new VultrApiException(
            VultrApiFailureKind.Unexpected,
            "the platform answered something that is no refusal where a refusal was expected")
    };

    /// <summary>The kind of the exception for everything that is not a classified answer.</summary>
    public static VultrApiFailureKind KindOf(HttpStatusCode httpStatus) =>
        httpStatus switch {
            HttpStatusCode.TooManyRequests => VultrApiFailureKind.RateLimited,
            >= HttpStatusCode.InternalServerError => VultrApiFailureKind.ServerError,
            _ => VultrApiFailureKind.Unexpected
        };
}
