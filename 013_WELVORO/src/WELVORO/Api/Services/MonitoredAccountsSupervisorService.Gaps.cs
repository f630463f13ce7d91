using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// The supervisor's construction and its one pass: the live service connects each monitored broker
/// account of the roster that no connection covers yet.
/// </summary>
public sealed partial class MonitoredAccountsSupervisorService(LiveTradingService liveTradingService, ILogger<MonitoredAccountsSupervisorService> logger)
{
    private readonly MonitoredAccountsSync _sync = new(liveTradingService);
    private readonly ILogger<MonitoredAccountsSupervisorService> _logger = logger;

    private sealed class MonitoredAccountsSync(LiveTradingService liveTradingService)
    {
        public Task RunOnceAsync(CancellationToken cancellationToken) => liveTradingService.ConnectMonitoredBrokerAccountsAsync(cancellationToken);
    }
}
