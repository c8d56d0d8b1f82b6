using Renrelia.Hostpanel.Plugins.Vultr.Domain;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Vultr.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure;

/// <summary>
/// Waits for an instance to reach a state, or to be gone, reading it at a fixed interval
/// against the plugin's own clock. Running out of time is reported rather than raised, so
/// each caller says what it does then.
/// </summary>
internal sealed class VultrWaiter(
    Func<Guid, CancellationToken, Task<VultrResult<VultrInstance>>> read,
    TimeProvider time)
{
    /// <summary>
    /// Waits for the wanted state without a separate sign that the change began: the first
    /// read already counts as begun.
    /// </summary>
    public Task<VultrWait> WaitForAsync(
        Guid id, string operation, Func<VultrInstance, bool> reached, TimeSpan patience,
        CancellationToken ct) => WaitForAsync(id, operation, _ => true, reached, patience, ct);

    /// <summary>
    /// Waits for the change to be seen to begin and then for the wanted state: an instance
    /// that merely still shows the wanted state from before does not end the wait until the
    /// change has been seen.
    /// </summary>
    public async Task<VultrWait> WaitForAsync(
        Guid id, string operation, Func<VultrInstance, bool> began,
        Func<VultrInstance, bool> reached, TimeSpan patience, CancellationToken ct)
    {
        // Taken before the first read, so the time spent on reads counts against patience.
        var start = time.GetTimestamp();
        // Set once a read shows that the change has begun; the wanted state only counts
        // after that.
        var changing = false;

        while (true)
        {
            // There is always at least one read, even when patience is zero or negative.
            var result = await read(id, ct);
            if (result.Failure is not null)
            {
                // Any failed read while waiting raises.
                throw new VultrApiException(
                    VultrApiFailureKind.Unexpected, operation, "the instance could not be read while waiting");
            }

            // Latches: once any read shows the change began, later reads need not show it again.
            changing = changing || began(result.Value);

            // The same read that first shows the change begun can also end the wait.
            if (changing && reached(result.Value))
            {
                return VultrWait.Reached(result.Value);
            }

            // Checked only after a read. The wait can overrun patience by up to one interval and
            // one read.
            if (time.GetElapsedTime(start) >= patience)
            {
                return VultrWait.RanOut(changing);
            }

            // Waits against the given clock, so a test clock controls the interval. Cancellation
            // raises rather than reporting a wait that ran out.
            await Task.Delay(VultrPolling.Interval, time, ct);
        }
    }

    public async Task<bool> WaitUntilGoneAsync(
        Guid id, string operation, TimeSpan patience, CancellationToken ct)
    {
        var start = time.GetTimestamp();

        while (true)
        {
            var result = await read(id, ct);
            // Not found is the only failure that counts as gone.
            if (result.Failure == VultrFailure.NotFound)
            {
                return true;
            }

            // Any failure other than not found says nothing about whether the instance is
            // gone, and raises.
            if (result.Failure is not null)
            {
                throw new VultrApiException(
                    VultrApiFailureKind.Unexpected, operation, "the instance could not be read while waiting");
            }

            // False means the instance could still be read when patience ran out.
            if (time.GetElapsedTime(start) >= patience)
            {
                return false;
            }

            await Task.Delay(VultrPolling.Interval, time, ct);
        }
    }
}
