namespace WELVORO.Api.Services;

public static partial class ChartIndicatorSeriesBuilder
{
    /// <summary>
    /// A failure that one indicator's plug-in raises and that leaves the rest of the chart whole;
    /// cancellation and the runtime's own fatal faults are not.
    /// </summary>
    internal static bool IsRecoverable(Exception exception) =>
        exception is not (OperationCanceledException or OutOfMemoryException or StackOverflowException
            or AccessViolationException or ThreadAbortException);

    /// <summary>
    /// A failure to read a chart's bars or load its plug-ins (a missing, changed or unreadable
    /// file or store) that leaves the indicators unavailable rather than failing the chart.
    /// </summary>
    internal static bool IsRecoverableMarketLoadFailure(Exception exception) =>
        exception is IOException or InvalidDataException or UnauthorizedAccessException
            or Microsoft.Data.Sqlite.SqliteException;

    /// <summary>The reason an indicator is reported unavailable: the failure's type and message.</summary>
    internal static string DescribeFailure(Exception exception) =>
        string.IsNullOrWhiteSpace(exception.Message)
            ? exception.GetType().Name
            : $"{exception.GetType().Name}: {exception.Message}";
}
