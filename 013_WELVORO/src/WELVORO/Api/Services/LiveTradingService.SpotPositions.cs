/*
 * Reprices a session's cached live positions when a broker spot quote arrives, writes order fills
 * and entry protection orders to the session's ledger, and feeds minute bars to a session's
 * consolidator or engine. OnSpotEvent sends each quote to every running session with a matching
 * broker key. BuildPositionsForSymbol reprices that session's positions for the quoted symbol and
 * swaps each one into LastPositionsById through CopyPositionWithPrice's conditional TryUpdate. The
 * changed positions reach ProcessTradePrints only when ShouldSample allows it.
 * FindSharedBrokerBalance borrows a figure from a sibling session on the same broker key and
 * currency when the session has none of its own.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Models;
using WELVORO.CTrader;
using WELVORO.Engine;
using WELVORO.Execution;
using WELVORO.InteractiveBrokers;
using WELVORO.Optimization;
using App.Datafeeds;
using Backtesting;
using Google.Protobuf;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Sessions are skipped when cancelled, not running, on a different SharedBrokerKey (compared
    /// case-insensitively), or when the quote cannot be converted to a bid and ask for that
    /// session.
    /// </summary>
    private void OnSpotEvent(PositionKey account, ProtoOASpotEvent quote)
    {
        foreach (var session in sessions.Values)
        {
            if (session.Cts.IsCancellationRequested
                || !IsSessionRunning(session)
                || !string.Equals(session.SharedBrokerKey, account.Key, StringComparison.OrdinalIgnoreCase)
                || !TryConvertSpotPrices(session, quote, out var bid, out var ask))
            {
                continue;
            }

            // The quote's timestamp is converted to UTC when present; otherwise the observed time
            // passed on is null.
            var brokerPositions = BuildPositionsForSymbol(
                session,
                quote.SymbolId,
                bid,
                ask,
                quote.HasTimestamp ? ToUtcDateTime(quote.Timestamp) : null);

            // The repriced positions are already stored by this point. Sampling only decides
            // whether trade prints run, and AckCount is passed by ref so its count persists on the
            // session between quotes.
            if (brokerPositions.Count > 0
                && ShouldSample(ref session.AckCount, GetSampleInterval(sessions.Count)))
            {
                ProcessTradePrints(session, brokerPositions);
            }
        }
    }

    /// <summary>
    /// Returns only positions whose price or PnL actually changed and whose swap succeeded. The
    /// result is an empty list when nothing is cached or the symbol id does not resolve to a name.
    /// </summary>
    private List<LivePositionDto> BuildPositionsForSymbol(
        LiveSessionEntry session,
        long providerSymbolId,
        decimal bid,
        decimal ask,
        DateTime? priceObservedAtUtc)
    {
        if (session.LastPositionsById.IsEmpty)
        {
            return [];
        }

        var symbol = SymbolIdToName(session, providerSymbolId);
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return [];
        }

        var updatedPositions = new List<LivePositionDto>();
        // ToArray takes a snapshot, so the loop can run while entries in the dictionary are being
        // replaced.
        foreach (var (positionId, existing) in session.LastPositionsById.ToArray())
        {
            if (!string.Equals(existing.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The position's side chooses which of bid or ask is the current price.
            var closePrice = ResolveCurrentPriceForSide(existing.Side, bid, ask);
            // An unrealized PnL figure from the broker wins. The local calculation from entry
            // price, close price and lots is used only when the broker call returns null.
            var unrealizedPnl = GetBrokerUnrealizedPnl(session, positionId, true)
                ?? CalculateUnrealizedPnl(
                    session,
                    providerSymbolId,
                    existing.Side,
                    existing.EntryPrice,
                    closePrice,
                    existing.QuantityLots);
            // When a quote leaves both values unchanged, no copy is made, so repeated identical
            // quotes produce no update and no trade print.
            if (existing.CurrentPrice == closePrice && existing.UnrealizedPnl == unrealizedPnl)
            {
                continue;
            }

            var updated = CopyPositionWithPrice(
                session.LastPositionsById,
                positionId,
                existing,
                closePrice,
                unrealizedPnl,
                priceObservedAtUtc,
                GetBrokerInstrumentId(session),
                GetExecutionAccountId(session),
                GetAccountKey(session));
            // A null result means TryUpdate failed for this position. The position is then left
            // out of the result and is not retried.
            if (updated is not null)
            {
                updatedPositions.Add(updated);
            }
        }

        return updatedPositions;
    }

    /// <summary>
    /// Builds a new DTO instead of changing the existing one, and copies every field except the
    /// price, PnL and observed time. InstrumentId, ExecutionAccountId and AccountKey take the
    /// session-level value only when the existing one is null. For example, a null InstrumentId
    /// becomes brokerInstrumentId, while a set one is kept.
    /// </summary>
    internal static LivePositionDto? CopyPositionWithPrice(
        PositionDictionary<LivePositionDto> positions,
        long positionId,
        LivePositionDto existing,
        decimal? currentPrice,
        decimal? unrealizedPnl,
        DateTime? priceObservedAtUtc,
        string? brokerInstrumentId,
        string? executionAccountId,
        string? accountKey)
    {
        var updated = new LivePositionDto
        {
            InstrumentId = existing.InstrumentId ?? brokerInstrumentId,
            ExecutionAccountId = existing.ExecutionAccountId ?? executionAccountId,
            AccountKey = existing.AccountKey ?? accountKey,
            PositionId = existing.PositionId,
            Symbol = existing.Symbol,
            Side = existing.Side,
            QuantityLots = existing.QuantityLots,
            VolumeUnits = existing.VolumeUnits,
            NativeQuantityText = existing.NativeQuantityText,
            QuantityUnit = existing.QuantityUnit,
            EntryPrice = existing.EntryPrice,
            CurrentPrice = currentPrice,
            UnrealizedPnl = unrealizedPnl,
            PriceObservedAtUtc = priceObservedAtUtc,
            StopLoss = existing.StopLoss,
            TakeProfit = existing.TakeProfit,
            ProtectionStatus = existing.ProtectionStatus,
            ProtectionIssue = existing.ProtectionIssue,
            UpdatedAt = existing.UpdatedAt,
            Source = existing.Source,
            IsRollLeg = existing.IsRollLeg,
            OwnerKind = existing.OwnerKind,
            OwnerName = existing.OwnerName,
            OwnerSessionId = existing.OwnerSessionId,
            OpenedAt = existing.OpenedAt,
            Swap = existing.Swap,
            Commission = existing.Commission,
            UsedMargin = existing.UsedMargin,
            Label = existing.Label,
            Comment = existing.Comment
        };

        // existing is passed as TryUpdate's comparison value. The copy is returned only when the
        // update succeeds, and null is returned otherwise.
        return positions.TryUpdate(positionId, updated, existing) ? updated : null;
    }

    /// <summary>
    /// The session's own figure is used first. Failing that, the first other session with the same
    /// SharedBrokerKey (case-insensitive) and the same BrokerAccountCurrency (case-sensitive) that
    /// has the figure supplies it. A session with a blank SharedBrokerKey skips every other session
    /// and gets null.
    /// </summary>
    private decimal? FindSharedBrokerBalance(LiveSessionEntry session, string figureName, string accountCurrency)
    {
        var value = GetBrokerFigure(session, figureName);
        if (value.HasValue)
        {
            return value.Value;
        }

        foreach (var other in sessions.Values)
        {
            if (ReferenceEquals(other, session)
                || string.IsNullOrWhiteSpace(session.SharedBrokerKey)
                || !string.Equals(other.SharedBrokerKey, session.SharedBrokerKey, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(other.BrokerAccountCurrency, accountCurrency, StringComparison.Ordinal))
            {
                continue;
            }

            value = GetBrokerFigure(other, figureName);
            if (value.HasValue)
            {
                return value.Value;
            }
        }

        return null;
    }

    private void RecordOrderFill(LiveSessionEntry session, Order order, string side, long tradeId, long? positionId, long? dealId, string? cTraderTradeId, string? brokerError, string? metadataJson)
    {
        // Without a strategy run id there is no ledger to write to, so fills are not recorded.
        if (string.IsNullOrWhiteSpace(session.StrategyRunId))
        {
            return;
        }

        // Exit and ReduceOnly orders get one capture source, and all other intents get the other.
        var isReducing = order.Intent is OrderIntent.Exit or OrderIntent.ReduceOnly;
        var captureSource = isReducing ? Localization.Messages.dsm() : Localization.Messages.dsM();
        var occurredAtUtc = DateTime.UtcNow;
        // The fill price goes in the buy slot for buys and in the sell slot for sells, leaving the
        // other slot null. For example, a sell filled at 1.2 gives fillPrice null and sellPrice
        // 1.2.
        var fillPrice = order.Direction == OrderDirection.Buy ? order.FillPrice : null;
        var sellPrice = order.Direction == OrderDirection.Sell ? order.FillPrice : null;
        // The order id fills both order reference slots, and the quantity is converted from native
        // units to lots through the session's quantity contract.
        RecordLedgerEvent(
            session,
            session.StrategyRunId,
            session.Id,
            session.PortfolioId,
            captureSource,
            occurredAtUtc,
            order.Symbol.ToProviderSymbol().ToString(),
            order.Direction.ToString(),
            order.Id,
            order.Id,
            positionId,
            dealId,
            cTraderTradeId,
            side,
            GetQuantityContract(session).ConvertNativeToLots(order.Quantity),
            tradeId,
            fillPrice,
            sellPrice,
            order.StopPrice,
            order.LimitPrice,
            null,
            GetExecutionAccountLabel(session),
            brokerError,
            metadataJson,
            null);
    }

    private void RecordEntryProtection(LiveSessionEntry session, Order order, string side, long tradeId)
    {
        // Only entry orders that carry EntryProtection and belong to a session with a run id are
        // recorded.
        if (string.IsNullOrWhiteSpace(session.StrategyRunId) || order.Intent != OrderIntent.Entry || order.EntryProtection is null)
        {
            return;
        }

        var protection = order.EntryProtection;
        var occurredAtUtc = DateTime.UtcNow;
        var metadata = new Dictionary<string, object>
        {
            ["ProtectionMode"] = protection.Mode.ToString(),
            ["DirectProtection"] = protection.Mode != EntryProtectionMode.FillRelativeDistances
        };
        // The stop loss and take profit go in the stop and limit price slots. The last argument is
        // a string built from the run id and the order id.
        RecordLedgerEvent(
            session,
            session.StrategyRunId,
            session.Id,
            session.PortfolioId,
            "entry_protection_order",
            occurredAtUtc,
            order.Symbol.ToProviderSymbol().ToString(),
            order.Direction.ToString(),
            order.Id,
            order.Id,
            null,
            null,
            null,
            side,
            GetQuantityContract(session).ConvertNativeToLots(order.Quantity),
            tradeId,
            null,
            null,
            protection.StopLoss,
            protection.TakeProfit,
            null,
            GetExecutionAccountLabel(session),
            null,
            SerializeMetadata(metadata),
            $"{session.StrategyRunId}:entry-protection:{order.Id}");
    }

    /// <summary>
    /// The whole method runs under the session's EngineGate, so the consolidator, the engine and
    /// the last-bar fields change together.
    /// </summary>
    private void ProcessMinuteBar(LiveSessionEntry session, Bar bar, bool throwReplayFailures = false)
    {
        try
        {
            lock (session.EngineGate)
            {
                // With a TradeBarBuilder consolidator, incoming minute bars are ignored
                // completely.
                if (session.ChartSession.LiveConsolidator is TradeBarBuilder)
                {
                    return;
                }

                // When a consolidator exists and the resolution is above minute, the bar goes to
                // the consolidator and HandleLiveBar is not called.
                if (session.ChartSession.LiveConsolidator is not null && session.Resolution != Timeframe.Minute)
                {
                    session.ChartSession.LiveConsolidator.AddMinuteBar(bar);
                    session.ChartSession.LiveConsolidator.OnMinuteBarReceived(bar.EndTime);
                    session.ChartSession.LastProcessedMinuteBarTimestamp = bar.Timestamp;
                    session.LastProcessedMinuteBarPayload = bar;
                    return;
                }

                // The bar is relabelled with the session's symbol before it is compared with the
                // engine's last live bar for that symbol.
                var normalizedBar = bar.WithSymbol(GetSessionSymbol(session));

                var lastOnEngine = session.Engine.GetLastProcessedLiveBarEnd(normalizedBar.Symbol);
                // Bars ending at or before the engine's last processed live bar are skipped. For
                // example, if the engine is at 10:05, a bar ending at 10:05 is dropped.
                if (lastOnEngine.HasValue && normalizedBar.EndTime <= lastOnEngine.Value)
                {
                    Logger.LogInformation(
                        "Skipping live minute bar mirror for session {SessionId} because bar {BarTime} for {Symbol} is already represented by engine live feed at {LastOnEngine}.",
                        session.Id,
                        bar.Timestamp,
                        session.Symbol,
                        lastOnEngine.Value);
                    return;
                }

                HandleLiveBar(session, normalizedBar, session.SymbolId);
                // These fields are set only after HandleLiveBar returns. If it throws, they keep
                // the previous bar's values.
                session.ChartSession.LastProcessedMinuteBarTimestamp = bar.Timestamp;
                session.LastProcessedMinuteBarPayload = bar;
            }
        }
        catch (Exception ex)
        {
            // When the caller passes true, failures are rethrown. Otherwise they are logged as
            // warnings and the bar is dropped.
            if (throwReplayFailures)
            {
                throw;
            }

            Logger.LogWarning(ex, "Ignoring transient error while normalizing/publishing live minute bar for session {SessionId}.", session.Id);
        }
    }
}
