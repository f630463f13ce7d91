/*
 * Names the columns of aggregate bar rows in the flat files.
 */
namespace WELVORO.Massive;

/// <summary>Column names of the aggregate (bar) flat files.</summary>
internal static class MassiveFlatFiles
{
    /// <summary>
    /// The ticker and window-start names come from resource methods, evaluated on every access; the
    /// price, volume and transaction names are fixed literals.
    /// </summary>
    internal static string AggregateTickerColumn => Resources.Messages.Bw();
    internal static string AggregateWindowStartColumn => Resources.Messages.ms();
    internal const string AggregateOpenColumn = "open";
    internal const string AggregateHighColumn = "high";
    internal const string AggregateLowColumn = "low";
    internal const string AggregateCloseColumn = "close";
    internal const string AggregateVolumeColumn = "volume";
    internal const string AggregateTransactionsColumn = "transactions";
}
