/*
 * Routes incoming spot quotes for a live session and sequences completed minute bars across its
 * primary and additional instruments. ProcessSpotEvent first offers the quote to
 * TryApplySpotEvent, then updates the risk conversion rate of every dependent whose conversion
 * symbol matches. Unless the quote was held, it records the quote's timestamp on the primary or on
 * a matching additional instrument, and throws when nothing claims the symbol. QueueMinuteBar
 * buffers completed bars, snapshots each instrument's in-progress bar time, and hands the bars
 * that ReleasePendingMinuteBars yields to ProcessMinuteBar or ApplyInstrumentBar.
 * ApplyInstrumentBar runs under the session engine gate and turns failures into a market data
 * abort.
 */
using WELVORO.Core.Models;
using WELVORO.Data;
using WELVORO.Engine;
using WELVORO.Core;
using WELVORO.Massive;
using WELVORO.Alpaca;
using WELVORO.Screener;
using WELVORO.InteractiveBrokers;
using WELVORO.Binance;
using WELVORO.Core.LiveBroker;
using WELVORO.Execution;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using Backtesting;
using Google.Protobuf;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WELVORO.Licensing.Client;
using WELVORO.CTrader;
using WELVORO.Platform.Contracts;
using System.Runtime.ExceptionServices;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Caching.Memory;

namespace WELVORO.Api.Services
{
    public sealed partial class LiveTradingService : WELVORO.Api.Services.AccountFigures.IAccountFiguresTargetSource, IDisposable, WELVORO.Api.Services.Notifications.INotificationActionExecutor
    {
        private void ProcessSpotEvent(LiveTradingService.LiveSessionEntry session, ProtoOASpotEvent spotEvent)
        {
            // A session without an execution owner applies the quote to itself.
            bool held = TryApplySpotEvent(session.ExecutionOwner ?? session, session.MarketDataClient, spotEvent, true);

            // Set when any dependent uses this symbol for risk conversion, so a conversion-only
            // quote can return before the final throw.
            bool matchedRiskConversion = false;
            // The loop does not stop at the first match, so one quote can update several
            // dependents.
            foreach (var dependent in GetSessionAndViews(session))
            {
                if (spotEvent.SymbolId != dependent.RiskConversionSymbolId)
                {
                    continue;
                }
                matchedRiskConversion = true;
                UpdateRiskConversionRate(dependent, spotEvent);
            }

            // A held quote still updated the risk conversion rates above, but skips every
            // timestamp update below.
            if (held)
            {
                return;
            }

            // The primary symbol is checked before the additional instruments, so a symbol
            // matching both only updates the primary.
            if (spotEvent.SymbolId == session.SymbolId)
            {
                UpdateSpotTimestamp(session, spotEvent, true);
                return;
            }

            var instrument = session.AdditionalInstruments.FirstOrDefault(candidate => spotEvent.SymbolId == candidate.SymbolId);
            if (instrument != null)
            {
                UpdateInstrumentSpotTimestamp(session, instrument, spotEvent, true);
                return;
            }

            if (matchedRiskConversion)
            {
                return;
            }

            // Reached only when the symbol matched no instrument and no risk conversion.
            throw new InvalidDataException($"Multiple supported instruments report symbol ID {spotEvent.SymbolId}; connected quote identity cannot disambiguate them.");
        }

        private void QueueMinuteBar(LiveTradingService.LiveSessionEntry session, WELVORO.Core.Models.Bar completedMinute, bool isPrimary, LiveTradingService.AdditionalInstrument observed)
        {
            // Single-instrument sessions bypass the pending buffer entirely, and a null bar is
            // ignored.
            if (session.AdditionalInstruments.Count == 0)
            {
                if (completedMinute != null)
                {
                    this.ProcessMinuteBar(session, completedMinute, true);
                }
                return;
            }

            if (completedMinute != null)
            {
                // Checked before the add, so the buffer never holds more than 4096 bars.
                if (session.PendingCompletedMultiInstrumentMinuteBars.Count >= 4096)
                {
                    throw new InvalidDataException("Pending completed minute bars exceeded the bounded primary quiescence window of 4096; suspending this one session instead of retaining unbounded bar history.");
                }
                // The source symbol ID is kept so that a released bar can be routed back to its
                // instrument.
                session.PendingCompletedMultiInstrumentMinuteBars.Add(new(completedMinute, isPrimary, isPrimary ? this.GetSourceSymbolId(session) : GetInstrumentSourceSymbolId(observed)));
            }

            // The snapshot has one entry per instrument, primary first and then additional
            // instruments in list order. It is null where that instrument has no pending bar.
            var snapshotTimes = new List<DateTime?>(session.AdditionalInstruments.Count + 1);
            var gate = session.ChartSession.BarLock;
            lock (gate)
            {
                snapshotTimes.Add(session.ChartSession.PendingMinuteBar?.OpenTime);
            }

            foreach (var instrument in session.AdditionalInstruments)
            {
                gate = instrument.BarLock;
                // Each lock is taken and released in turn, so the times are not read at a single
                // instant across instruments.
                lock (gate)
                {
                    snapshotTimes.Add(instrument.PendingMinuteBar?.Timestamp);
                }
            }

            // Only the bars this call yields are processed, in the order it yields them.
            foreach (var pending in ReleasePendingMinuteBars(session.PendingCompletedMultiInstrumentMinuteBars, snapshotTimes))
            {
                if (pending.IsPrimary)
                {
                    this.ProcessMinuteBar(session, pending.Bar, true);
                    continue;
                }

                // First throws if no additional instrument carries the stored source symbol ID.
                var target = session.AdditionalInstruments.First(candidate => candidate.SymbolId == pending.SourceSymbolId);
                this.ApplyInstrumentBar(session, target, pending.Bar);
                // ApplyInstrumentBar catches its own exceptions and records a fault instead. This
                // check is what stops the remaining released bars from being applied.
                if (session.MarketDataFault != null)
                {
                    return;
                }
            }
        }

        private void ApplyInstrumentBar(LiveTradingService.LiveSessionEntry session, LiveTradingService.AdditionalInstrument instrument, WELVORO.Core.Models.Bar bar)
        {
            try
            {
                // Thrown inside the try, so a missing engine symbol also becomes a market data
                // abort.
                var symbol = instrument.EngineSymbol ?? throw new InvalidOperationException($"Multi-instrument bar for '{instrument.RequestSymbol}' has no engine Symbol; primary bar callback was not entered.");
                var gate = session.EngineGate;
                lock (gate)
                {
                    var executionView = instrument.ExecutionView;
                    // Without an execution view, the bar is re-tagged with the engine symbol and
                    // fed to HandleLiveBar under the instrument's symbol ID.
                    if (executionView == null)
                    {
                        var completedMinute = bar.WithSymbol(symbol);
                        HandleLiveBar(session, completedMinute, instrument.SymbolId);
                        instrument.LastProcessedMinuteBarTimestamp = bar.Timestamp;
                        return;
                    }

                    var addedAtUtc = executionView.InstrumentDefinition?.AddedAtUtc;
                    // Bars older than the instrument's add time are dropped without advancing
                    // LastProcessedMinuteBarTimestamp. When AddedAtUtc is null, the lifted
                    // comparison is false and the bar proceeds.
                    if (bar.Timestamp < addedAtUtc)
                    {
                        return;
                    }

                    this.RequireViewEngine(executionView);
                    this.ProcessMinuteBar(executionView, bar, true);
                    instrument.LastProcessedMinuteBarTimestamp = bar.Timestamp;
                }
            }
            catch (Exception ex)
            {
                // Any exception raised while applying the bar ends the session's market data under
                // this fault code.
                AbortMarketDataSession(session, new WELVORO.Core.LiveBroker.LiveBrokerMarketDataFault
                {
                    Code = "marketdata_subscription_rejected",
                    Description = $"Multi-instrument bar for '{instrument.RequestSymbol}' was rejected by execution feedback: {ex.Message}",
                    OccurredAtUtc = DateTime.UtcNow,
                });
            }
        }

        private void UpdateSpotTimestamp(LiveTradingService.LiveSessionEntry session, ProtoOASpotEvent spotEvent, bool isPrimary = false)
        {
            // The timestamp is read as Unix milliseconds in UTC, and it stays null when the event
            // carries no timestamp.
            DateTime? observedAtUtc = !spotEvent.HasTimestamp ? null : DateTimeOffset.FromUnixTimeMilliseconds(spotEvent.Timestamp).UtcDateTime;

            // Only a strictly earlier time is rejected, so equal timestamps pass, and quotes
            // without a timestamp skip the check.
            if (observedAtUtc != null && session.LastAcceptedSpotTimestampUtc != null && observedAtUtc.Value < session.LastAcceptedSpotTimestampUtc.Value)
            {
                throw new InvalidDataException($"After accepting {session.LastAcceptedSpotTimestampUtc.Value:O}, spot quote reported {observedAtUtc.Value:O}.");
            }

            ApplyQuoteUpdate(session, spotEvent, isPrimary);

            // The last accepted time advances only after ApplyQuoteUpdate returns, so a throwing
            // update leaves it unchanged.
            if (observedAtUtc != null)
            {
                session.LastAcceptedSpotTimestampUtc = observedAtUtc.Value;
            }
        }
    }
}
