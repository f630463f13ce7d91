namespace Analytics.Series;

/// <summary>The final status and error of a background job that ended with an exception.</summary>
internal static class JobOutcome
{
    /// <summary>
    /// A cancellation the job's own token asked for is Cancelled with no error; any other
    /// exception, a cancellation from elsewhere included, is Failed with its message.
    /// </summary>
    public static (string Status, string? Error) Classify(Exception exception, bool cancellationRequested)
        => cancellationRequested && exception is OperationCanceledException
            ? (Localization.Messages.StatusCancelled(), null)
            : (Localization.Messages.StatusFailed(), exception.Message);
}
