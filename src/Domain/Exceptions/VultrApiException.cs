using System.Net;

using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Vultr.Domain.Exceptions;

/// <summary>A response Vultr made that the client could not use.</summary>
/// <remarks>
///   <para>What was refused is classified into a <see cref="VultrApiFailureKind" />, and what a
///   caller needs of it afterwards is only how to treat that refusal.</para>
/// </remarks>
public sealed class VultrApiException : Exception
{
    /// <summary>Creates an exception carrying the classification of a failure.</summary>
    /// <param name="kind">The classification determining how to treat the refusal.</param>
    /// <param name="problem">
    ///   What went wrong, in a form that may carry no secret held here.
    /// </param>
    public VultrApiException(VultrApiFailureKind kind, string problem) : base($"Vultr: {problem}.")
    {
        // Every constructor must set Kind itself. A new one that forgot would leave the enum's
        // default, and callers would act on it as a real classification.
        Kind = kind;
    }

    /// <summary>Creates an exception adding the operation whose reply could not be used.</summary>
    /// <param name="kind">The classification determining how to treat the refusal.</param>
    /// <param name="operation">
    ///   The API operation that failed.
    /// </param>
    /// <param name="problem">What the reply did not give.</param>
    public VultrApiException(VultrApiFailureKind kind, string operation, string problem)
        : base($"Vultr {operation}: {problem}.")
    {
        // The message is formed as "Vultr {operation}: {problem}.", so problem should not end with
        // its own full stop.
        Kind = kind;
    }

    /// <summary>Creates an exception that also reports the status Vultr answered with.</summary>
    public VultrApiException(VultrApiFailureKind kind, string operation, HttpStatusCode httpStatus, string problem)
        : base($"Vultr {operation} failed with HTTP {(int)httpStatus}: {problem}.")
    {
        // The cast prints the number, such as 404, rather than the enum name.
        Kind = kind;
    }

    /// <summary>How the failure should be treated.</summary>
    public VultrApiFailureKind Kind { get; }
}
