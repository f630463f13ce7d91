/*
 * Holds screener settings; prescreen schedules are enabled unless switched off.
 */
namespace WELVORO.Core.Configuration;

public sealed class ScreenerConfiguration
{
    public bool EnablePrescreenSchedules { get; set; } = true;
}
