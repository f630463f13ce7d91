/*
 * Positional record for one live execution account: its key, broker identifiers, label, accounting
 * mode, balances, and connection and sync status.
 */
namespace WELVORO.Api.Models;

public sealed record LiveExecutionAccountDto(
    string AccountKey,
    bool? RequiresLiveConfirmation,
    string Id,
    string BrokerId,
    string BrokerAccountId,
    string Label,
    bool? IsDemo,
    string? Currency,
    string AccountingMode,
    decimal? Cash,
    decimal? UsedMargin,
    decimal? Equity,
    decimal? FreeMargin,
    string? ConnectionStatus,
    string? SyncStatus);
