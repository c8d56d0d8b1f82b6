using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>The outcome of an answer that carries no information.</summary>
/// <remarks>
///   <para>The API being understood and refused says that an operation failed; its meaning, whether
///   retrying is reasonable, and what the panel should tell an operator are decisions that belong on
///   the caller's side.</para>
/// </remarks>
public sealed record VultrResult(VultrFailure? Failure)
{
    /// <summary>An answer that understood and accepted; there is nothing more to say about it.</summary>
    public static VultrResult Accept() => new((VultrFailure?)null);

    /// <summary>The understood and refused answer Vultr actually gave.</summary>
    public static VultrResult Fail(VultrFailure failure) => new(failure);
}

/// <summary>The same two answers for a query that produced a value when it succeeded.</summary>
/// <remarks>
///   <para>An empty list, or a verification that found nothing, are ordinary successful answers,
///   so the value and the failure are carried separately.</para>
/// </remarks>
public sealed class VultrResult<T> where T : class
{
    /// <summary>The value a successful answer carried.</summary>
    private readonly T _value;

    /// <summary>
    /// Private, so every instance comes from Accept or Fail, and a failed answer always carries a
    /// null value.
    /// </summary>
    private VultrResult(T value, VultrFailure? failure)
    {
        // Value throws whenever this is null, so callers must check Failure before they read
        // Value.
        _value = value;
        // Success is marked by this being null, not by the presence of a value.
        Failure = failure;
    }

    /// <summary>The failure an unsuccessful answer carried, or null when there was none.</summary>
    public VultrFailure? Failure { get; }

    /// <summary>The value a successful answer carried.</summary>
    /// <exception cref="System.InvalidOperationException">The answer carried no value.</exception>
    /// <remarks>An unsuccessful answer has no value to give, and saying so loudly is the only safe
    ///   behaviour for a member that takes its meaning from the answer it is part of.</remarks>
    public T Value => _value ?? throw new InvalidOperationException("A refused answer has no value.");

    /// <summary>An answer that understood and gave a value.</summary>
    public static VultrResult<T> Accept(T value) => new(value, null);

    /// <summary>The understood and refused answer Vultr actually gave.</summary>
    public static VultrResult<T> Fail(VultrFailure failure) => new(null, failure);
}
