/*
 * Builds a live session's algorithm, finds the on-disk folder for a run's historical bars,
 * throttles repeated bar-handler failure logs, and reconciles per-run virtual allocations against
 * a broker position shared by several runs. Reconciliation gathers every non-stopped session on
 * the same shared broker key and compares their summed open lots plus external lots with the
 * broker's signed quantity. Only when these agree does it push each run's allocation into that
 * run's engine and publish its status; any mismatch hands the connection to SyncBrokerState
 * instead. Both broker methods look the connection up in sharedBrokerStates by the session's
 * SharedBrokerKey.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Api.Services.Notifications;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Core.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Engine;
using Microsoft.Extensions.Logging;
using MarketCore = WELVORO.Core.Models.Market;
using TimeFrame = WELVORO.Core.Models.Timeframe;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Returns null for markets other than Interactive Brokers and cTrader, and for cTrader venues
    /// that do not use local historical paths; otherwise it returns a folder or throws
    /// InvalidDataException.
    /// </summary>
    internal static string? ResolveHistoricalDataFolder(LiveStrategyRunAuditDto sharedConnection, Symbol symbol)
    {
        if (symbol.Market is not (MarketCore.InteractiveBrokers or MarketCore.CTrader))
        {
            return null;
        }

        LiveSessionStartRequest request;
        LiveVenueConnectionOptions? connection;

        // A null deserialization result throws InvalidDataException inside the try, and the filter
        // below lets it pass through unwrapped.
        try
        {
            request = WelvoroJsonSerializer.Deserialize<LiveSessionStartRequest>(sharedConnection.RequestJson) ??
                      throw new InvalidDataException($"Live strategy run {sharedConnection.StrategyRunId} has no executable start request.");
        }
        catch (Exception exception) when (exception is not InvalidDataException)
        {
            // Any other parse failure is wrapped so callers only need to catch
            // InvalidDataException.
            throw new InvalidDataException($"Live strategy run {sharedConnection.StrategyRunId} has an invalid start request.", exception);
        }

        if (symbol.Market == MarketCore.InteractiveBrokers)
        {
            connection = request.HistoricalDataVenueOptions;

            // Interactive Brokers needs a provider that normalizes to "interactive-brokers" and at
            // least one of ProfileId or BaseUrl.
            if (connection is null ||
                TradingVenueIds.Normalize(connection.ProviderId) != "interactive-brokers" ||
                (string.IsNullOrWhiteSpace(connection.ProfileId) && string.IsNullOrWhiteSpace(connection.BaseUrl)))
            {
                throw new InvalidDataException($"Live strategy run {sharedConnection.StrategyRunId} has no usable historical data venue.");
            }

            return ResolveProfileHistoricalFolder(connection);
        }

        // Only the venue id decides whether cTrader reads local files; a venue that does not is
        // not an error.
        string venueId = ResolveHistoricalVenueId(request, null);

        if (!CTraderVenueSupport.UsesLocalHistoricalDataPaths(venueId))
        {
            return null;
        }

        connection = request.HistoricalDataVenueOptions;

        // The historical options must also name a local-path provider and a positive account id,
        // since the folder is derived from that id.
        if (connection is null ||
            !CTraderVenueSupport.UsesLocalHistoricalDataPaths(connection.ProviderId) ||
            connection.AccountId <= 0)
        {
            throw new InvalidDataException($"Live strategy run {sharedConnection.StrategyRunId} has no valid cTrader account ID in {venueId}.");
        }

        string? accountFolder = CTraderVenueSupport.ResolveHistoricalMarketFolder(connection.AccountId);

        if (string.IsNullOrWhiteSpace(accountFolder))
        {
            throw new InvalidDataException($"Live strategy run {sharedConnection.StrategyRunId} has no historical market folder in {venueId}.");
        }

        return accountFolder;
    }

    void LogSessionFailure(Exception exception, string eventType, Symbol symbol, TimeFrame timeframe, string market)
    {
        string warningKey;
        // The exception type is part of the key, so a new kind of failure for the same symbol and
        // event still logs at once.
        warningKey = $"{eventType}|{symbol}|{timeframe}|{market}|{exception.GetType().FullName}";

        DateTime now;
        now = DateTime.UtcNow;

        // AddOrUpdate stores now on first sight, and later replaces the stored time only if an
        // hour has passed; the result equals now only in those cases. Example: a first failure at
        // 10:00 logs, one at 10:30 returns 10:00 and is skipped, and one at 11:05 logs again.
        if (lastHeartbeats.AddOrUpdate(warningKey, now, (_, previous) => now - previous >= TimeSpan.FromHours(1) ? now : previous) != now)
        {
            return;
        }

        Logger.LogWarning("Live bar handler exception: {EventType} for {Symbol} {Timeframe} {Market} ({TypeName}: {Message})", eventType, symbol, timeframe, market, exception.GetType().Name, exception.Message);

        // The full stack trace goes only to debug, keeping the hourly warning to one line.
        Logger.LogDebug(exception, "Live bar handler exception details: {EventType} for {Symbol} {Timeframe} {Market}", eventType, symbol, timeframe, market);
    }

    /// <summary>
    /// With no algorithm name the session gets a NoAlgorithm and its Algorithm is cleared; an
    /// unknown name throws instead.
    /// </summary>
    IAlgorithm CreateAlgorithm(LiveSessionEntry session)
    {
        AlgorithmBase? createdAlgorithm;

        if (!string.IsNullOrWhiteSpace(session.Request.Algorithm))
        {
            // A non-null result from AlgorithmOverrideForTesting takes precedence over the
            // factory.
            createdAlgorithm = AlgorithmOverrideForTesting?.Invoke(session.Request) ?? AlgorithmFactory.Create(session.Request.Algorithm!, session.Request.Parameters, session.Request.Folder);

            if (createdAlgorithm is null)
            {
                throw new InvalidOperationException("Unknown live algorithm " + session.Request.Algorithm + ".");
            }
        }
        else
        {
            session.Algorithm = null;
            return new NoAlgorithm();
        }

        decimal weight;
        decimal? requestedWeight;

        requestedWeight = session.Request.Weight;

        weight = requestedWeight ?? decimal.Zero;

        // A missing, zero or negative weight leaves the algorithm's own PortfolioWeight untouched.
        if (weight > decimal.Zero)
        {
            createdAlgorithm.PortfolioWeight = weight;
        }

        LiveBrokerQuantityContract quantityContract;

        quantityContract = GetQuantityContract(session);

        // The sizing grid comes from the broker's quantity contract and is set before logging, so
        // the logged minimum, step and maximum lots are the configured ones.
        createdAlgorithm.ConfigurePortfolioSizingGrid(quantityContract.QuantityUnit, quantityContract.UnitsPerLot, quantityContract.MinimumQuantity, quantityContract.QuantityStep, quantityContract.MaximumQuantity);

        Logger.LogInformation("Live session {SessionId} sizing: weight {Weight}, minimum {MinimumLots} lots, step {LotStep} lots, maximum {MaximumLots} lots", session.Id, weight, createdAlgorithm.MinimumLots, createdAlgorithm.LotStep, createdAlgorithm.MaximumLots);

        session.Algorithm = createdAlgorithm;
        return createdAlgorithm;
    }

    /// <summary>
    /// Does nothing without a shared key or a known connection; if any projection still carries
    /// this run's id, it requests a broker state sync rather than letting the run leave silently.
    /// </summary>
    void ReleaseSharedBrokerIfIdle(LiveSessionEntry session)
    {
        string brokerKey = session.SharedBrokerKey;

        if (string.IsNullOrWhiteSpace(brokerKey))
        {
            return;
        }

        if (!sharedBrokerStates.TryGetValue(brokerKey, out PositionKey? connection))
        {
            return;
        }

        object projectionsLock = connection.stateLock;

        bool hasRemainingProjection;

        // Projections are read under the connection's stateLock.
        lock (projectionsLock)
        {
            hasRemainingProjection = connection.PositionProjections.Any(projection => string.Equals(projection.RunId, session.Id, StringComparison.Ordinal));
        }

        if (hasRemainingProjection)
        {
            SyncBrokerState(connection, $"Live run:{session.Id} stopping with protected broker positions pending confirmation.");
        }
    }

    void ReconcileBrokerPosition(LiveSessionEntry session, VirtualAllocation allocation)
    {
        // Stored before any early return, so the allocation is kept even when reconciliation
        // cannot run yet.
        session.BrokerBackedVirtualAllocation = allocation;

        string brokerKey = session.SharedBrokerKey;

        if (string.IsNullOrWhiteSpace(brokerKey))
        {
            return;
        }

        if (!sharedBrokerStates.TryGetValue(brokerKey, out PositionKey? connection))
        {
            return;
        }

        List<LiveSessionEntry> localRuns;

        localRuns = GetSessions()
            .Where(liveRun => string.Equals(liveRun.SharedBrokerKey, brokerKey, StringComparison.Ordinal) && !string.Equals(liveRun.Status, "stopped", StringComparison.Ordinal))
            .ToList();

        // Reconciliation waits until every active run on this broker has reported an allocation.
        if (localRuns.Count == 0 || localRuns.Any(run => !run.BrokerBackedVirtualAllocation.HasValue))
        {
            IsReconcileDue(connection, null);
            return;
        }

        decimal brokerSignedQuantityLots;
        // A missing broker quantity counts as flat.
        brokerSignedQuantityLots = session.LastBrokerAccountSignedQuantityLots ?? decimal.Zero;

        // Expected lots are all runs' open quantities plus external lots for this symbol; for
        // example, runs at 1 and -0.5 lots with 0.2 external give 0.7.
        decimal openQuantityLots = localRuns.Sum(run => run.OpenQuantity) + GetExternalQuantityLots(connection, session.BrokerSymbolId, localRuns);

        ApplyVirtualAllocation(connection, localRuns, session, allocation, brokerSignedQuantityLots, openQuantityLots);

        // If the external baseline cannot be applied, or expected plus its delta still differs
        // from the broker, both figures go to SyncBrokerState and no run is touched.
        if (!TryApplyExternalBaseline(connection, localRuns, session.BrokerSymbolId, brokerSignedQuantityLots, openQuantityLots, "broker position sync", out decimal quantityDelta) ||
            !QuantitiesMatch(openQuantityLots + quantityDelta, brokerSignedQuantityLots))
        {
            SyncBrokerState(connection, $"broker-state:{FormatLots(openQuantityLots)}. broker-sync:{FormatLots(brokerSignedQuantityLots)}.");
            return;
        }

        foreach (LiveSessionEntry item in localRuns)
        {
            VirtualAllocation currentResult;
            currentResult = item.BrokerBackedVirtualAllocation.Value;

            decimal nativeQuantity;
            // Allocation lots are converted to the broker's native units so they can be compared
            // with the engine's own quantity.
            nativeQuantity = GetQuantityContract(item).ConvertLotsToNative(currentResult.SignedQuantityLots);

            if (!TryReadEngineQuantities(item, out decimal engineQuantity, out decimal engineLots) ||
                !QuantitiesMatch(engineQuantity, nativeQuantity))
            {
                SyncBrokerState(connection, $"Live run:{item.Id} cannot recover broker position.");
                return;
            }

            // Position recovery runs only when both the allocation and the engine hold a non-zero
            // quantity.
            if (currentResult.SignedQuantityLots != decimal.Zero && engineQuantity != decimal.Zero)
            {
                if (!TryRecoverBrokerPosition(item, engineLots, currentResult.EntryPrice))
                {
                    SyncBrokerState(connection, $"Live run:{item.Id} cannot recover broker position.");
                    return;
                }
            }

            item.RecoveredPositionCount = currentResult.SignedQuantityLots != decimal.Zero
                ? 1
                : 0;

            item.IsRecoveredSession = item.RecoveredPositionCount > 0 || item.RecoveredOrderCount > 0;
            item.BrokerSyncStatus = "broker-managed-position";

            // The details always report quantityDelta, the baseline adjustment from the check
            // above.
            item.BrokerSyncDetails = currentResult.SignedQuantityLots != decimal.Zero
                ? $"Broker-managed live position: {FormatLots(currentResult.SignedQuantityLots)} lots at {currentResult.EntryPrice:F3}; virtual allocation {FormatLots(quantityDelta)} lots."
                : "Broker position is flat; local virtual allocation was " + FormatLots(quantityDelta) + " lots.";

            item.LastBrokerSyncAtUtc = DateTime.UtcNow;

            PublishSessionStatus(item);
        }

        // Called again after every run has been updated and published.
        IsReconcileDue(connection, null);
    }
}
