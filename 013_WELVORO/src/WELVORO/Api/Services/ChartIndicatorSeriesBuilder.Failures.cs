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

    /// <summary>The reason an indicator is reported unavailable: the failure's type and message.</summary>
    internal static string DescribeFailure(Exception exception) =>
        string.IsNullOrWhiteSpace(exception.Message)
            ? exception.GetType().Name
            : $"{exception.GetType().Name}: {exception.Message}";
}
