/*
 * Holds a deadline and a maximum body size in bytes; Default sets 30 seconds and 4,194,304 bytes.
 */
namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Configuration;

using System;

internal sealed record VultrLimits(TimeSpan Deadline, int MaxBodyBytes)
{
    public static VultrLimits Default { get; } = new(TimeSpan.FromSeconds(DeadlineSeconds), BodyBytes);

    private const int DeadlineSeconds = 30;
    private const int BodyBytes = 4 * 1024 * 1024;
}
