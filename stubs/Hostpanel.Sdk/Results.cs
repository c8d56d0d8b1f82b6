// Stand-in for the hosting panel's SDK: the results a plug-in hands back to the panel.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>What the panel records of an action or a query.</summary>
public enum PanelOutcome
{
    Done,
    AlreadyDone,
    Pending,
    NotFound,
    Refused,
    NotSupported,
}

public sealed record ValueResult<T, TReason>(PanelOutcome Outcome, T? Value, TReason? Reason)
    where T : class
    where TReason : struct, Enum
{
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append($"Outcome = {Outcome}, Value = {Printed.Of(Value)}, Reason = {Reason}");
        return true;
    }

    public static ValueResult<T, TReason> Done(T value) => new(PanelOutcome.Done, value, null);

    public static ValueResult<T, TReason> AlreadyDone(T value) => new(PanelOutcome.AlreadyDone, value, null);

    public static ValueResult<T, TReason> NotFound() => new(PanelOutcome.NotFound, null, null);

    public static ValueResult<T, TReason> Refused(TReason reason) => new(PanelOutcome.Refused, null, reason);

    public static ValueResult<T, TReason> NotSupported() => new(PanelOutcome.NotSupported, null, null);
}

public sealed record PanelConnectionTestResult(bool IsConnected, PanelConnectionOutcome? Failure,
    string? Version, int? AccountCount)
{
    public static PanelConnectionTestResult Connected(string? version, int? accountCount) =>
        new(true, null, version, accountCount);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(false, outcome, null, null);
}

public sealed record PanelAccountListResult(PanelOutcome Outcome, IReadOnlyList<PanelAccount> Accounts,
    string? NextCursor, PanelRefusalReason? Reason)
{
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append($"Outcome = {Outcome}, Accounts = {Printed.Of(Accounts)}, NextCursor = {NextCursor}, Reason = {Reason}");
        return true;
    }

    public static PanelAccountListResult Page(IReadOnlyList<PanelAccount> accounts, string? nextCursor) =>
        new(PanelOutcome.Done, accounts, nextCursor, null);

    public static PanelAccountListResult Refused(PanelRefusalReason reason) =>
        new(PanelOutcome.Refused, [], null, reason);
}

/// <summary>A value as a record prints it, with the items of a list shown.</summary>
internal static class Printed
{
    public static string Of(object? value) => value is System.Collections.IEnumerable items and not string
        ? "[" + string.Join(", ", items.Cast<object>()) + "]"
        : value?.ToString() ?? "";
}
