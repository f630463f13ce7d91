/*
 * Names the query parameters and values for the trade and quote tick endpoints: a half-open
 * timestamp window (gte, lt), ascending timestamp order, and a page size held as text.
 */
namespace WELVORO.Massive;

/// <summary>Query parameters of the REST tick endpoints (trades and quotes).</summary>
internal static class MassiveQueryFields
{
    internal const string TicksTimestampGreaterThanOrEqual = "timestamp.gte";
    internal const string TicksTimestampLessThan = "timestamp.lt";
    internal const string Sort = "sort";
    internal const string TimestampAscending = "timestamp";
    internal const string TicksOrder = "order";
    internal const string Ascending = "asc";
    internal const string TicksLimit = "limit";
    internal const string TicksPageLimit = "50000";
}
