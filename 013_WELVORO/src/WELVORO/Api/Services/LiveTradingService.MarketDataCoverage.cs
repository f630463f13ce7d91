/*
 * Describes historical market-data availability for a backtest instrument, and checks whether an
 * order quantity can be split evenly into shares. CreateBacktestSpec normalizes the feed, prepares
 * a session entry and finds the available date range. When coverage is missing,
 * CollectCoverageRanges works out the sub-ranges that still need data, and LoadMarketDataCoverage
 * scans bar files for internal gaps; ResolveCredentialStatus then adds the feed's credential
 * status. BuildProtectionDescription formats take-profit and stop-loss text. TryComputeLotSplit
 * validates an equal split in lot, native and transport units against the contract limits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Services;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Returns empty for null protection or when neither level is set; otherwise a prefix followed
    /// by the present levels joined by a separator, with numbers in invariant culture so the text
    /// does not change with the current culture.
    /// </summary>
    private static string BuildProtectionDescription(EntryProtection? protection)
    {
        if (protection is null)
            return string.Empty;

        // In Custom mode the same suffix is appended to both the take-profit and stop-loss values.
        var suffix = protection.Mode == EntryProtectionMode.Custom
            ? Messages.ErrorText.dka()
            : string.Empty;

        // Capacity 2 because at most a take-profit part and a stop-loss part are added.
        var parts = new List<string>(2);
        if (protection.TakeProfit is { } takeProfit)
            parts.Add(Messages.ErrorText.dkb() + takeProfit.ToString(CultureInfo.InvariantCulture) + suffix);
        if (protection.StopLoss is { } stopLoss)
            parts.Add(Messages.ErrorText.dkC() + stopLoss.ToString(CultureInfo.InvariantCulture) + suffix);

        return parts.Count == 0 ? string.Empty : Messages.ErrorText.dWC() + string.Join(Messages.ErrorText.BC(), parts);
    }

    internal Backtesting.MarketDataRequest CreateBacktestSpec(BacktestInstrumentRequest instrument, DateTime startUtc, DateTime endUtc)
    {
        ArgumentNullException.ThrowIfNull(instrument, Messages.ErrorText.adA());

        // A Local or Unspecified kind is rejected even when the clock value itself would be
        // correct.
        if (startUtc.Kind != DateTimeKind.Utc || endUtc.Kind != DateTimeKind.Utc)
            throw new ArgumentException(Messages.ErrorText.dWc());

        var dataFeedId = TradingVenueIds.Normalize(instrument.DataFeedId);
        var resolution = Timeframe.Parse(instrument.SourceResolution);
        var dataFeedName = M(dataFeedId);
        // This feed id, compared case-insensitively, skips all preparation: the instrument's
        // symbol and the requested start and end are returned unchanged, coverage is marked
        // present, and both option fields are null.
        if (string.Equals(dataFeedId, Messages.ErrorText.FE(), StringComparison.OrdinalIgnoreCase))
        {
            return new Backtesting.MarketDataRequest(
                dataFeedId,
                Messages.ErrorText.BLR(),
                instrument.DataFeedAccountId,
                instrument.Symbol,
                resolution,
                startUtc,
                endUtc,
                true,
                Array.Empty<MarketDataCoverageRange>(),
                null,
                Messages.ErrorText.dWD());
        }

        // Nothing in this method cancels the source; it is disposed when the method returns.
        using var cancellation = new CancellationTokenSource();
        var prepared = A(Messages.ErrorText.Drl(), instrument, dataFeedId, cancellation);
        var (availableFrom, availableTo) = an(prepared);
        // When the first lookup yields no start, a data loader for the prepared entry and its
        // adjustment mode supplies the range instead.
        if (!availableFrom.HasValue)
        {
            (availableFrom, availableTo) = CreateDataLoader(Bw(prepared), prepared.Request.HistoricalAdjustmentMode)
                .GetAvailableDateRange(prepared.HistoricalSymbol, prepared.Resolution);
        }

        // When coverage exists the scheduled list stays empty. The returned range is the available
        // range, not the requested one, and the symbol is the prepared historical ticker.
        var hasCoverage = HasHistoricalCoverage(prepared, startUtc, endUtc);
        var scheduledCoverage = hasCoverage
            ? new List<MarketDataCoverageRange>()
            : CollectCoverageRanges(prepared, startUtc, endUtc, availableFrom, availableTo);
        var (dataFeedHasOptions, optionsUnavailableReason) = ResolveCredentialStatus(dataFeedId, Bw(prepared));

        return new Backtesting.MarketDataRequest(
            dataFeedId,
            dataFeedName,
            instrument.DataFeedAccountId,
            prepared.HistoricalSymbol.Ticker,
            resolution,
            availableFrom,
            availableTo,
            hasCoverage,
            scheduledCoverage,
            dataFeedHasOptions,
            optionsUnavailableReason);
    }

    private List<MarketDataCoverageRange> CollectCoverageRanges(LiveSessionEntry prepared, DateTime startUtc, DateTime endUtc, DateTime? availableFrom, DateTime? availableTo)
    {
        // With an unknown start or end of available data, the whole requested window counts as
        // missing.
        if (!availableFrom.HasValue || !availableTo.HasValue)
            return [new MarketDataCoverageRange(startUtc, endUtc)];

        // For these resolutions only the edges are compared, by calendar date, so data that starts
        // later on the same day as startUtc is not a gap. When neither edge falls outside, the
        // whole window is reported.
        if (!a(prepared.Resolution))
        {
            var gaps = new List<MarketDataCoverageRange>();
            if (availableFrom.Value.Date > startUtc.Date)
                gaps.Add(new MarketDataCoverageRange(startUtc, availableFrom.Value));
            if (availableTo.Value.Date < endUtc.Date)
                gaps.Add(new MarketDataCoverageRange(availableTo.Value, endUtc));

            if (gaps.Count <= 0)
                return [new MarketDataCoverageRange(startUtc, endUtc)];

            return gaps;
        }

        // The leading gap ends one tick before availableFrom, so it does not overlap the first
        // stored bar.
        var coverage = new List<MarketDataCoverageRange>();
        var storageEndUtc = f(prepared, endUtc);
        if (availableFrom.Value.Date > startUtc.Date)
            coverage.Add(new MarketDataCoverageRange(startUtc, availableFrom.Value.AddTicks(-1)));

        var venue = Bw(prepared).Normalize();
        // Venues with local historical paths use G's key and others use the provider id; a blank
        // key skips the file scan.
        var cacheKey = CTraderVenueSupport.UsesLocalHistoricalDataPaths(venue.ProviderId)
            ? G(venue)
            : venue.ProviderId;
        // The scan covers the overlap of the available range and [startUtc, storageEndUtc]; for
        // example, data from 10:00 with a start of 08:00 is scanned from 10:00.
        var scanStartUtc = availableFrom.Value > startUtc ? availableFrom.Value : startUtc;
        var scanEndUtc = availableTo.Value < storageEndUtc ? availableTo.Value : storageEndUtc;
        if (!string.IsNullOrWhiteSpace(cacheKey) && scanEndUtc > scanStartUtc)
            coverage.AddRange(LoadMarketDataCoverage(prepared.HistoricalSymbol.Ticker, cacheKey, scanStartUtc, scanEndUtc));

        // The trailing gap starts one minute after the last available time and runs to endUtc, not
        // storageEndUtc. It is added only when c rejects that tail.
        if (availableTo.Value < storageEndUtc && !c(prepared, availableTo.Value, storageEndUtc))
            coverage.Add(new MarketDataCoverageRange(availableTo.Value.AddMinutes(1), endUtc));

        return coverage;
    }

    /// <summary>
    /// Folders are tried in order, and the first one whose file exists is the only one used. The
    /// loop breaks after it even when reading fails, so later folders are not tried.
    /// </summary>
    private List<MarketDataCoverageRange> LoadMarketDataCoverage(string symbol, string dataFeedId, DateTime startUtc, DateTime endUtc)
    {
        var coverage = new List<MarketDataCoverageRange>();
        var publicSymbolId = symbol.ToLowerInvariant();
        foreach (var folderAlias in dataFileFolders)
        {
            var prefix = Path.Combine(
                TradingConfiguration.DataFolder,
                folderAlias,
                dataFeedId,
                Messages.ErrorText.cp(),
                publicSymbolId + Messages.ErrorText.Fz());
            if (!File.Exists(prefix))
                continue;

            // Receipts are read only for feed ids with this case-insensitive prefix; other feeds
            // pass an empty list to C.
            IReadOnlyList<MarketDataCoverageReceipt> receipts = dataFeedId.StartsWith(Messages.ErrorText.mB(), StringComparison.OrdinalIgnoreCase)
                ? MarketDataCoverage.Read(prefix, CTraderDataService.a(prefix, DownloadResolution.OneMinute))
                : Array.Empty<MarketDataCoverageReceipt>();
            try
            {
                // Each gap longer than one tick between consecutive bars reaches the callback,
                // which returns true in both branches. An accepted gap keeps only the time
                // strictly between the bars: bars at 10:00 and 10:05 give 10:00 plus one tick to
                // 10:05 minus one tick.
                BinaryBarReader.FindTimestampGapLongerThan(prefix, startUtc, endUtc, TimeSpan.FromTicks(1), gap =>
                {
                    if (!C(receipts, gap.PreviousUtc, gap.CurrentUtc))
                        return true;

                    coverage.Add(new MarketDataCoverageRange(gap.PreviousUtc.AddTicks(1), gap.CurrentUtc.AddTicks(-1)));
                    return true;
                });
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException)
            {
                Logger.LogDebug(exception, Messages.ErrorText.dWE(), prefix);
            }

            break;
        }

        return coverage;
    }

    /// <summary>
    /// Returns false with a reason when S rejects the id. Any id other than one exact,
    /// case-sensitive value gives (null, null), unlike the case-insensitive checks above. For that
    /// id, a missing client id or secret and a lack of usable credentials each give false with a
    /// different reason.
    /// </summary>
    private (bool? Available, string? Reason) ResolveCredentialStatus(string dataFeedId, LiveVenueConnectionOptions options)
    {
        var dataFeedName = M(dataFeedId);
        if (!S(dataFeedId))
            return (false, dataFeedName + Messages.ErrorText.dWe());
        if (!(dataFeedId == Messages.ErrorText.mB()))
            return (null, null);

        var configuration = H(options);
        if (string.IsNullOrWhiteSpace(configuration.ClientId) || string.IsNullOrWhiteSpace(configuration.ClientSecret))
            return (false, Messages.ErrorText.pW());
        if (configuration.HasApplicationCredentials || CTraderClient.HasPersistedCredentials(configuration))
            return (true, null);

        return (false, Messages.ErrorText.dWF());
    }

    internal static bool TryComputeLotSplit(LiveBrokerQuantityContract? contract, decimal proposedQuantity, int shareCount, out decimal requestedQuantityPerShare, out string? reason)
    {
        // On success reason is empty, not null. After the division below,
        // requestedQuantityPerShare stays set even when a later check fails.
        requestedQuantityPerShare = 0m;
        reason = string.Empty;
        // Share counts from 1 to 20 and a positive quantity are accepted.
        if (shareCount < 1 || shareCount > 20 || proposedQuantity <= 0m)
        {
            reason = Messages.ErrorText.dWf();
            return false;
        }

        if (contract is null)
        {
            reason = Messages.ErrorText.dWG();
            return false;
        }

        try
        {
            contract.EnsureValid(Messages.ErrorText.dWg());
            var nativeQuantity = contract.ConvertLotsToNative(proposedQuantity);
            var candidateRequestedPerShare = nativeQuantity / shareCount;
            requestedQuantityPerShare = proposedQuantity / shareCount;

            // Splits must be exact in decimal. For example, 0.3 lots over 3 shares gives 0.1,
            // which multiplies back to 0.3, while 0.1 over 3 gives 0.0333…3, which multiplies back
            // to 0.0999…9 and fails. The third check ensures the lot and native splits agree.
            if (candidateRequestedPerShare * shareCount != nativeQuantity
                || requestedQuantityPerShare * shareCount != proposedQuantity
                || contract.ConvertLotsToNative(requestedQuantityPerShare) != candidateRequestedPerShare)
            {
                reason = Messages.ErrorText.dWH();
                return false;
            }

            // The per-share native quantity must lie within the limits and on the step grid
            // measured from the minimum; with a minimum of 1000 and a step of 1000, 2500 fails
            // because 1500 % 1000 is 500.
            if (candidateRequestedPerShare < contract.MinimumQuantity
                || candidateRequestedPerShare > contract.MaximumQuantity
                || (candidateRequestedPerShare - contract.MinimumQuantity) % contract.QuantityStep != 0m)
            {
                reason = Messages.ErrorText.dWh() + shareCount
                    + Messages.ErrorText.dWI() + contract.MinimumQuantity.ToString(Messages.ErrorText.Dp())
                    + Messages.ErrorText.aJN() + contract.MaximumQuantity.ToString(Messages.ErrorText.Dp())
                    + Messages.ErrorText.BI() + contract.QuantityUnit
                    + Messages.ErrorText.dWi() + contract.QuantityStep.ToString(Messages.ErrorText.Dp())
                    + Messages.ErrorText.dWJ();
                return false;
            }

            // checked turns overflow of the multiplied transport value into an OverflowException,
            // which the catch below reports as the reason.
            if (checked(contract.ConvertNativeToTransport(candidateRequestedPerShare, Messages.ErrorText.dWj()) * shareCount)
                != contract.ConvertNativeToTransport(nativeQuantity, Messages.ErrorText.dWK()))
            {
                reason = Messages.ErrorText.dWk();
                return false;
            }

            return true;
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or OverflowException or ArgumentException)
        {
            reason = exception.Message;
            return false;
        }
    }
}
