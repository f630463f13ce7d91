using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// Re-evaluates the fleet-aggregate risk enforcement state on a fixed 5 s cadence across the
/// app lifetime. Ticks are skipped while no fleet limits are saved.
///
/// Cancellation
///   The service passes the <see cref="BackgroundService"/>-supplied stopping token to both
///   the evaluation and the wait for the next tick.
/// </summary>
public sealed partial class FleetRiskMonitorService : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Disposing the timer stops it on exit. Ticks missed while an evaluation runs long are
        // merged into one, not queued.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            try
            {
                if (engine.FleetRisk.GetAllLimits().Count > 0)
                    _ = await engine.EvaluateFleetRiskAsync(signalMarketActivity: true, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only shutdown cancellation ends the loop. Any other cancellation falls to the
                // general handler below.
                return;
            }
            catch (Exception exception)
            {
                // Logging instead of rethrowing keeps one failed evaluation from ending the
                // monitor.
                logger.LogError(exception, "Fleet-risk monitor iteration failed; retrying on the next tick.");
            }
        }
    }
}
