/*
 * Immutable positional records that carry the API's answers about a Binance connection and an
 * Interactive Brokers crypto status check: installation and connection state, connect outcomes,
 * per-symbol trading limits and a security-master capture result.
 */
namespace WELVORO.Api.Models;

public sealed record BinanceStatusContract(
    bool Installed,
    string Status,
    bool Runtime,
    bool Connected,
    string[] Categories,
    bool Loading,
    string Error);

/// <summary>
/// Reports a connect attempt, with the number of symbols and whether a health check passed.
/// </summary>
public sealed record BinanceConnectContract(
    bool Success,
    bool Connected,
    string Message,
    int SymbolCount,
    bool HealthOk);

/// <summary>
/// Describes one tradable symbol with its order-size, quantity-step, price-increment and notional
/// limits as decimals.
/// </summary>
public sealed record BinanceSymbolContract(
    string Symbol,
    string Pair,
    string NativeSymbol,
    string BaseAsset,
    string QuoteAsset,
    string Status,
    decimal MinOrderSize,
    decimal QuantityStep,
    decimal MaxOrderSize,
    decimal ExchangeMaximumQuantity,
    decimal PriceIncrement,
    decimal MinNotional,
    string Market,
    string AssetClass,
    string Profile);

/// <summary>
/// Reports a security-master capture with its row count, counts and result fingerprint.
/// </summary>
public sealed record BinanceSecurityMasterContract(
    bool Success,
    int CapturedRows,
    string OwnershipAuthorityLevel,
    string Message,
    SecurityMasterCountsDto Counts,
    string ResultFingerprint);

/// <summary>
/// Unlike the Binance status, Error may be null here.
/// </summary>
public sealed record InteractiveBrokersCryptoStatusContract(
    bool IsConnected,
    string[] Warnings,
    bool DedicatedGatewayAvailable,
    IReadOnlyList<string> Categories,
    string? Error,
    string DependencyStatusCode);

/// <summary>The answer of a started profile-scoped download: the job, its state and profile.</summary>
public sealed record ProfileDownloadStartContract(
    string JobId,
    string Status,
    string Profile,
    DateTime StartedAt);
