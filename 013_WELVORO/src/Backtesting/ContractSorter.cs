/*
 * Takes every status row whose strategy start is at or before the earliest age value, returns them
 * oldest first, and removes them from the caller's list.
 */
namespace Backtesting;

internal static class ContractSorter
{
    public static List<PendingBarItem> SortContractsByDate(
        List<PendingBarItem> status,
        IReadOnlyList<DateTime?> ageValues)
    {
        if (status.Count == 0)
        {
            return new List<PendingBarItem>();
        }

        if (ageValues.Count == 0)
        {
            return new List<PendingBarItem>();
        }

        // A single null age value gives an empty result and leaves status untouched.
        if (ageValues.Any(static value => !value.HasValue))
        {
            return new List<PendingBarItem>();
        }
        var cutoff = ageValues.Min(static value => value!.Value);

        // Rows with equal start times put live rows first, then sort by strategy id ordinally.
        var orderedStatus = status
            .Where(row => row.StrategyStartedAtUtc.HasValue && row.StrategyStartedAtUtc.Value <= cutoff)
            .OrderBy(row => row.StrategyStartedAtUtc!.Value)
            .ThenByDescending(row => row.IsLive)
            .ThenBy(row => row.StrategyId, StringComparer.Ordinal)
            .ToList();

        if (orderedStatus.Count == 0)
        {
            return orderedStatus;
        }

        // Rows with no start time are never taken and stay in status.
        status.RemoveAll(row => row.StrategyStartedAtUtc.HasValue && row.StrategyStartedAtUtc.Value <= cutoff);
        return orderedStatus;
    }
}
