namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

/// <summary>The rules by which a paginated list is walked and trusted.</summary>
/// <remarks>
///   <para>An enumeration that trusts the server to stop could run without end, and one that stops
///   early would report a partial list as the truth. These limits keep the walk's memory, duration
///   and safety within a bound that holds whatever a server claims.</para>
/// </remarks>
public static class VultrPaging
{
    /// <summary>The number of records the walk asks for on every page.</summary>
    /// <remarks>
    ///   <para>Requesting no particular page size would leave the size to the server, and a server
    ///   returning a single record per page would turn a termination into tens of thousands of
    ///   requests. With a known page size the number of requests follows from the number of
    ///   records, nothing else.</para>
    /// </remarks>
    public const int PageSize = 100;

    /// <summary>The greatest number of pages one walk examines.</summary>
    /// <remarks>
    ///   <para>A server can answer promptly with a following cursor for ever. Without a bound a
    ///   listing would never finish. Two hundred pages is twenty thousand records, and it makes the
    ///   cost of one walk a constant rather than a property of its data.</para>
    /// </remarks>
    public const int MaxPages = 200;

    /// <summary>The longest cursor accepted, in characters.</summary>
    /// <remarks>
    ///   <para>The cursor is placed in the query of the next request, so an unbounded one would let a
    ///   server push the request line past every listener's limit.</para>
    /// </remarks>
    public const int MaxCursorLength = 256;

    /// <summary>The symbols accompanying the letters and numbers of a cursor.</summary>
    private const string CursorSymbols = "+/=_-";

    /// <summary>Reports whether <paramref name="cursor" /> may be sent back as a request's cursor.</summary>
    /// <remarks>
    ///   <para>The cursor arrives from a server and is echoed into the next request, so it is
    ///   checked before it is spent: it must be short enough not to dominate the URL, and it may
    ///   carry only letters, numbers and base symbols, so nothing echoed back can change the
    ///   request's path.</para>
    /// </remarks>
    public static bool IsValidCursor(string cursor) =>
        !string.IsNullOrEmpty(cursor)
        && cursor.Length <= MaxCursorLength
        && cursor.All(character => char.IsAsciiLetterOrDigit(character) || CursorSymbols.Contains(character));
}
