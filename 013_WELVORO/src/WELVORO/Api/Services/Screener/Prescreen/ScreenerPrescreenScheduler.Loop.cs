/*
 * Runs the prescreen scheduler as a hosted loop that checks for due definitions at start and then
 * once a minute.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services.Screener.Prescreen;

public sealed partial class ScreenerPrescreenScheduler
{
    public ScreenerPrescreenScheduler(ScreenerPrescreenService service, IOptions<WelvoroConfiguration> welvoroOptions, ILogger<ScreenerPrescreenScheduler> logger)
    {
        _service = service;
        _welvoroOptions = welvoroOptions;
        _logger = logger;
    }

    /// <summary>Starts the definitions that are due, once a minute, until the host stops.</summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The do-while makes the first check run immediately rather than after a minute. A failing
        // check is logged and the loop goes on. Stopping the host ends the tick wait, and with it
        // the loop.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        do
        {
            try
            {
                ScheduleDue(DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Scheduling prescreens failed");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }
}
