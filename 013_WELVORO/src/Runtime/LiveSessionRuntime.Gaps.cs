using WELVORO.Api.Services;
using Microsoft.Extensions.Logging;

namespace Runtime;

/// <summary>
/// The live runtime the required-sessions supervisor drives: the live trading service's sessions,
/// and the latest saved start request of an instance key from the audit store.
/// </summary>
internal sealed partial class LiveSessionRuntime
{
    private const string RequiredLiveSessionSupervisorError =
        "The saved start request of required live session {InstanceKey} has recovery mode None; it is not started.";

    private readonly LiveTradingService _manager;
    private readonly LiveTradeAuditStore _startProvider;
    private readonly ILogger<LiveSessionRuntime> _logger;

    public LiveSessionRuntime(LiveTradingService manager, LiveTradeAuditStore startProvider, ILogger<LiveSessionRuntime> logger)
    {
        _manager = manager;
        _startProvider = startProvider;
        _logger = logger;
    }
}
