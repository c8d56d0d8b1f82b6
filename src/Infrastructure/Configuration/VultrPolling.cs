/*
 * Fixes polling timing as seconds: a three-second interval, a 90-second wait for changes and a
 * 180-second wait for creation.
 */
namespace Renrelia.Hostpanel.Plugins.Vultr.Infrastructure.Configuration;

using System;

public static class VultrPolling
{
    public const int IntervalSeconds = 3;

    public const int ChangeSeconds = 90;

    public const int CreateSeconds = 180;

    /// <summary>
    /// Each TimeSpan is built from its constant, so the two always agree.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(IntervalSeconds);

    public static readonly TimeSpan ChangeWait = TimeSpan.FromSeconds(ChangeSeconds);

    public static readonly TimeSpan CreateWait = TimeSpan.FromSeconds(CreateSeconds);
}
