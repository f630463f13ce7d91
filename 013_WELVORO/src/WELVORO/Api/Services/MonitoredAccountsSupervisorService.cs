/*
 * Runs a single _sync.RunOnceAsync pass when the host starts, with no loop, so the service's work
 * happens once. Cancellation raised during shutdown is swallowed silently.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Data;
using WELVORO.PluginSdk;
using WELVORO.Core.Models;
using System.Text.Json;
using WELVORO.Engine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class MonitoredAccountsSupervisorService : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _sync.RunOnceAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // This is not rethrown, so the returned task completes normally even when the pass
            // fails.
            _logger.LogWarning(ex, "MonitoredAccountsSupervisorService tick failed");
        }
    }
}
