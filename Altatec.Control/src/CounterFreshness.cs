/*
 * Decides whether a cached counter may still be shown; an explicit stale flag or a missing
 * timestamp always counts as stale, and otherwise the value's age must fall within a fixed window.
 */
namespace Altatec.Control;

/// <summary>Determines whether a cached classic ALTATEC counter value may still be shown.</summary>
public static class CounterFreshness
{
    /// <param name="refreshedAt">Time of the last verified counter update</param>
    /// <param name="reportedStale">Explicit stale flag returned by the classic provider</param>
    /// <param name="now">Comparison time; defaults to UTC now</param>
    /// <returns>True when the value must be displayed as unknown instead of as a zero counter</returns>
    public static bool IsStale(DateTimeOffset? refreshedAt, bool reportedStale = false, DateTimeOffset? now = null)
    {
        if (reportedStale || refreshedAt is null) return true;
        var age = (now ?? DateTimeOffset.UtcNow) - refreshedAt.Value;
        // Age must lie between -5 and 45 seconds: refreshed 50 s ago gives 50 > 45, stale; stamped
        // 10 s ahead gives -10 < -5, stale; 3 s ahead is tolerated.
        return age > TimeSpan.FromSeconds(45) || age < TimeSpan.FromSeconds(-5);
    }
}
