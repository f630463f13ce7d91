/*
 * Builds the quantity contract for one Alpaca symbol and reads one page of deal history.
 * GetQuantityContractAsync checks disposal, cancellation and credentials, maps the symbol id to a
 * symbol, fetches its asset and then chooses one of three contracts: inactive, crypto or equity.
 * Each contract counts quantities in nano units, with one native unit carried as 1,000,000,000
 * transport units, and passes through EnsureValid before it is returned. GetDealHistoryAsync
 * forwards its arguments to ReadDealPageAsync with a null final argument.
 */
using WELVORO.Core.Models;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Alpaca;

/// <summary>
/// Alpaca implementation of WELVORO's live broker contract.
/// </summary>
public sealed partial class AlpacaClient :
    ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IDisposable,
    ILiveBrokerMinuteBarStream,
    ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerLatestQuoteSource,
    ILiveBrokerCapabilityGate,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// Resolves the quantity contract of one symbol from its Alpaca asset description.
    /// Inactive assets get the permissive nano-unit contract; crypto assets use the broker's
    /// minimum order size and increment; equities trade in nano shares only when both the
    /// asset and the account allow fractional orders.
    /// </summary>
    public async Task<LiveBrokerQuantityContract> GetQuantityContractAsync(
        long symbolId, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        ValidateCredentials();
        var symbol = GetPositionSymbol(symbolId);
        var asset = await FetchAssetAsync(symbol, cancellationToken).ConfigureAwait(false);
        if (!IsActiveAsset(asset))
        {
            // One nano unit is both minimum and step, and the maximum is long.MaxValue divided by
            // 1e9, so the largest quantity still fits in a long once it is scaled to nano units.
            return new LiveBrokerQuantityContract
            {
                QuantityUnit = UseCrypto ? OrderQuantityUnit.Units : OrderQuantityUnit.Shares,
                UnitsPerLot = 1m,
                ContractMultiplier = 1m,
                MinimumQuantity = 0.000000001m,
                QuantityStep = 0.000000001m,
                MaximumQuantity = long.MaxValue / 1_000_000_000m,
                TransportUnitsPerNativeQuantity = 1_000_000_000L
            }.EnsureValid($"{Resources.Messages.SymbolContractPrefix()}{symbolId}");
        }

        if (UseCrypto)
        {
            long minimumNano = ToNanoUnits(asset.MinimumOrderSize);
            long stepNano = ToNanoUnits(asset.QuantityIncrement);
            // The maximum is the largest long that lies a whole number of steps above the minimum.
            // For example, with a ceiling of 100, a minimum of 10 and a step of 4, the result is
            // 100 - (90 % 4) = 98. A step that converts to zero nano units throws
            // DivideByZeroException here.
            long maximumNano = long.MaxValue - (long.MaxValue - minimumNano) % stepNano;
            return new LiveBrokerQuantityContract
            {
                QuantityUnit = OrderQuantityUnit.Units,
                UnitsPerLot = 1m,
                ContractMultiplier = 1m,
                MinimumQuantity = asset.MinimumOrderSize,
                QuantityStep = asset.QuantityIncrement,
                MaximumQuantity = maximumNano / 1_000_000_000m,
                TransportUnitsPerNativeQuantity = 1_000_000_000L
            }.EnsureValid($"{Resources.Messages.CryptoSymbolContractPrefix()}{symbolId}");
        }

        bool fractional = asset.Fractionable;
        // The account-level check runs only when the asset itself is fractionable, so both must
        // allow fractional orders.
        if (fractional)
            fractional = await IsFractionalTradingEnabledAsync(cancellationToken).ConfigureAwait(false);
        // Fractional trading gives a minimum and step of 1 nano unit, which is 0.000000001 shares;
        // otherwise both are 1e9 nano units, which is one whole share.
        long minimum = fractional ? 1L : 1_000_000_000L;
        long step = minimum;
        // With a step of 1 the maximum is long.MaxValue. With a step of 1e9 the remainder
        // 854,775,807 is removed, which leaves 9,223,372,036 whole shares.
        long maximum = long.MaxValue - (long.MaxValue - minimum) % step;
        return new LiveBrokerQuantityContract
        {
            QuantityUnit = OrderQuantityUnit.Shares,
            UnitsPerLot = 1m,
            ContractMultiplier = 1m,
            MinimumQuantity = minimum / 1_000_000_000m,
            QuantityStep = step / 1_000_000_000m,
            MaximumQuantity = maximum / 1_000_000_000m,
            TransportUnitsPerNativeQuantity = 1_000_000_000L
        }.EnsureValid($"{Resources.Messages.SymbolContractPrefix()}{symbolId}");
    }

    /// <summary>
    /// Reads one deal page without collecting unreadable deals.
    /// </summary>
    public async Task<IReadOnlyList<ProtoOADeal>> GetDealHistoryAsync(
        long fromTimestamp, long toTimestamp, int maxRows, CancellationToken cancellationToken)
    {
        return await ReadDealPageAsync(fromTimestamp, toTimestamp, maxRows,
            cancellationToken, null).ConfigureAwait(false);
    }
}
