namespace WELVORO.Api.Services;

/// <summary>
/// Checks, and downloads where it can, the market data a backtest, optimization or walk-forward
/// needs before it runs, reporting its progress through the callback.
/// </summary>
public interface IRunDataPreparation
{
    Task<RunDataPreparationResult> PrepareAsync(
        RunDataPreparationRequest request,
        Func<WELVORO.Api.Models.RunDataPreparationStatusDto, Task> reportStatus,
        CancellationToken cancellationToken);
}
