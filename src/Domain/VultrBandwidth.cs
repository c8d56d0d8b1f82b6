namespace Renrelia.Hostpanel.Plugins.Vultr.Domain;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The outgoing traffic an instance reports per day.
/// </summary>
/// <remarks>
/// A month is taken as the calendar month in UTC of the given moment.
/// </remarks>
public sealed record VultrBandwidth(IReadOnlyDictionary<DateOnly, long> OutgoingBytesByDay)
{
    public long OutgoingBytesInMonthOf(DateTimeOffset now)
    {
        var utc = now.UtcDateTime;
        // Days are matched on the UTC year and month, not the local one. With no matching days the
        // total is 0.
        return OutgoingBytesByDay.Where(day => day.Key.Year == utc.Year && day.Key.Month == utc.Month).Sum(day => day.Value);
    }
}
