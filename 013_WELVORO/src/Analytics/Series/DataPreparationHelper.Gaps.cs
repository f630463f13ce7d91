namespace Analytics.Series;

internal static partial class DataPreparationHelper
{
    /// <summary>
    /// Adds the exception to the list once; an AggregateException adds its inner exceptions
    /// instead, depth first, so the list holds every fault in order.
    /// </summary>
    private static void CollectFaults(Exception exception, List<Exception> list, HashSet<Exception> seen)
    {
        if (exception is AggregateException aggregate)
        {
            foreach (var inner in aggregate.InnerExceptions)
                CollectFaults(inner, list, seen);
            return;
        }

        if (seen.Add(exception))
            list.Add(exception);
    }
}
