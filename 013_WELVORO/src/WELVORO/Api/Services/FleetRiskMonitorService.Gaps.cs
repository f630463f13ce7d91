using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>The fleet-risk monitor's construction: the live trading service it evaluates and its logger.</summary>
public sealed partial class FleetRiskMonitorService(LiveTradingService engine, ILogger<FleetRiskMonitorService> logger);
