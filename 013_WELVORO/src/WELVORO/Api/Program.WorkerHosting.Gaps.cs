using WELVORO.Api.Services;

namespace WELVORO.Api;

/// <summary>
/// What the worker-hosting handlers (Program.WorkerHosting.cs) read: the live service they fall
/// back to when no instance is handed in, and their reply texts, in the plain form the handlers of
/// Program.cs write them.
/// </summary>
public partial class Program
{
    /// <summary>The API's services, set by the live routes hook once the app is built.</summary>
    internal static IServiceProvider? Services;

    private static LiveTradingService _liveTradingService => Services!.GetRequiredService<LiveTradingService>();

    /// <summary>The operation a portfolio start on a real broker account names when it asks for the Professional tier.</summary>
    private const string PortfolioStartProfessionalRequirement = "live portfolio start";

    private const string SessionNotFoundPrefix = "Live session '";
    private const string SessionNotFoundSuffix = "' was not found.";
    private const string SessionStoppedStatus = "stopped";
    private const string SessionRemovedStatus = "removed";
    private const string SessionRestartingStatus = "restarting";
    private const string LiveChartInvalidChangesError = "observedAt must be an ISO 8601 time.";
    private const string LiveObservationChangedMessage = "The live chart changed since it was observed.";
    private const string LiveObservationChangedErrorCode = "live_observation_changed";
    private const string LiveObservationUnsupportedLocalSessionMessage = "A local live session cannot be removed as an observed chart.";
    private const string LiveObservationUnsupportedErrorCode = "live_observation_unsupported";
    private const string LiveChartUnsupportedMessage = "Observed charts are not available.";
    private const string LiveSessionActionIdRequiredError = "ActionId is required.";
}

/// <summary>The time format a handler's UTC query value is read in; an offset, when given, is converted.</summary>
internal static class DateTimeOffsetUtcParsing
{
    public const string Iso8601Format = "yyyy-MM-ddTHH:mm:ss.FFFFFFFK";
}
