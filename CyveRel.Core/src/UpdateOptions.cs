/*
 * Settings for checking and applying updates. By default checks are on, run every 12 hours, count
 * data older than 6 hours as stale at startup, and leave automatic apply off.
 */
namespace CyveRel.Core;

public sealed record UpdateOptions
{
    public bool Enabled { get; init; } = true;
    public int IntervalHours { get; init; } = 12;
    public int StartupStaleHours { get; init; } = 6;
    public bool AutoApply { get; init; }
}
