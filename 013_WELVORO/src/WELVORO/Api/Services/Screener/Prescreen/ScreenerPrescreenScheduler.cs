/*
 * Starts saved crypto prescreen definitions whose scheduled time has come. ScheduleDue walks every
 * stored definition, skips those already running or not yet due, and starts the rest through the
 * shared service. A definition the service rejects with an ArgumentException is stored as Failed
 * with the exception message instead of stopping the loop.
 */
using WELVORO.Api.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services.Screener.Prescreen;

public sealed partial class ScreenerPrescreenScheduler : Microsoft.Extensions.Hosting.BackgroundService
{
    private ScreenerPrescreenService _service;
    private Microsoft.Extensions.Options.IOptions<WELVORO.Core.Configuration.WelvoroConfiguration> _welvoroOptions;
    private Microsoft.Extensions.Logging.ILogger<ScreenerPrescreenScheduler> _logger;

    internal void ScheduleDue(DateTime nowUtc)
    {
        foreach (var def in _service.Store.List())
        {
            if (_service.IsRunning(def.Id)) continue;
            var next = ScreenerPrescreenService.NextRunUtc(def, nowUtc);
            // A null next run means the definition has no scheduled time, so it is never started
            // here; a time equal to nowUtc counts as due.
            if (next is null || next.Value > nowUtc) continue;
            try { _service.Start(def, scheduled: true); _logger.LogInformation("Scheduled crypto prescreen {Name} starting", def.Name); }
            catch (ArgumentException ex) { _service.Store.Update(def.Id, current => current with { Status = ScreenerPrescreenStatus.Failed, LastError = ex.Message }); }
        }
    }
}
