/*
 * Adjusts recorded tick bid/ask quotes by per-symbol spread scenarios, checks which configurations
 * may use those scenarios or the Abstain invalid-quote policy, and summarises market-depth replay
 * streams. The static methods b and C check a BacktestConfig and throw ArgumentException on
 * combinations they reject. The per-tick A first passes the tick through another A overload, which
 * can reject it. It then widens the spread onto the price grid, records per-symbol statistics in
 * aaj and hands the result to a third A overload. J and j turn the same non-neutral scenarios into
 * sorted audit records and entries in xn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
    /// <summary>
    /// Copies each depth stream's delivery count, source and first/last book time into aai, logging
    /// when wg is set, then disposes the lifecycle through i. A tick count of zero becomes a null
    /// time rather than year 1.
    /// </summary>
    private void I()
    {
        if (aah == null)
        {
            return;
        }

        foreach (var stream in aah.Streams)
        {
            if (wg != null)
            {
                wg.LogInformation(StringTable.KI(), stream.Delivered, stream.Symbol, stream.SourceLabel);
            }

            aai.Add(new MarketDepthReplayStatistics
            {
                Symbol = stream.Symbol,
                InstrumentId = stream.InstrumentId,
                SourceLabel = stream.SourceLabel,
                BooksDelivered = stream.Delivered,
                FirstBookUtc = ((stream.FirstTicks != 0L) ? new DateTime?(new DateTime(stream.FirstTicks, DateTimeKind.Utc)) : ((DateTime?)null)),
                LastBookUtc = ((stream.LastTicks != 0L) ? new DateTime?(new DateTime(stream.LastTicks, DateTimeKind.Utc)) : ((DateTime?)null)),
                Warnings = stream.Warnings
            });
        }

        i();
    }

    private void i()
    {
        var marketDepthLifecycle = aah;
        if (marketDepthLifecycle != null)
        {
            marketDepthLifecycle.Dispose();
        }

        aah = null;
    }

    /// <summary>
    /// Returns the tick size. b allows at most one increment rule, and it must start at zero, so
    /// for scenario symbols the first rule's Increment applies at every price.
    /// </summary>
    private static decimal C(SymbolConfig symbol)
    {
        if (symbol.PriceIncrementRules.Count > 0)
        {
            PriceIncrementRule priceIncrementRule = symbol.PriceIncrementRules[0];
            return priceIncrementRule.Increment;
        }

        return symbol.MinimumPriceVariation;
    }

    /// <summary>
    /// Only symbols with a non-neutral scenario are checked. Each must use plain tick data with
    /// source bid/ask spreads, with no restricted mode, broker or historical-quote execution, depth
    /// replay, options, futures, conversion-only role, or tiered increments, and it must have a
    /// positive tick size.
    /// </summary>
    private static void b(BacktestConfig config, bool restrictedMode)
    {
        foreach (SymbolConfig item in config.Symbols.Where(symbol => symbol.RecordedQuoteScenario is { IsNeutral: false }))
        {
            item.RecordedQuoteScenario.Validate();
            if (restrictedMode || config.BrokerManagedExecution || config.HistoricalQuoteExecution != null || item.IsCurrencyConversionOnly || item.SpreadModel != ExecutionSpreadModel.SourceBidAsk)
            {
                throw new ArgumentException(StringTable.Ki());
            }

            if (!(item.SourceResolution ?? item.DataResolution).IsTick || item.MarketDepthReplay != null || item.Symbol.AssetClass == AssetClass.Option || item.FuturesRolls.Count != 0 || item.FuturesContract != null)
            {
                throw new ArgumentException(StringTable.Ki());
            }

            if (item.PriceIncrementRules == null || item.PriceIncrementRules.Count > 1)
            {
                throw new ArgumentException(StringTable.Ki());
            }

            if (item.PriceIncrementRules.Count == 1)
            {
                PriceIncrementRule priceIncrementRule = item.PriceIncrementRules[0];
                if (priceIncrementRule.LowerEdge != 0m)
                {
                    throw new ArgumentException(StringTable.Ki());
                }
            }

            if (C(item) <= 0m)
            {
                throw new ArgumentException(StringTable.Ki());
            }
        }
    }

    /// <summary>
    /// Returns false, with adjusted left equal to raw, when the policy overload rejects the tick.
    /// </summary>
    private bool A(SymbolConfig symbol, in CachedTickData raw, out CachedTickData adjusted, bool enforcePolicy = true)
    {
        adjusted = raw;
        if (!this.A(symbol, in raw, enforcePolicy))
        {
            return false;
        }

        RecordedQuoteScenario recordedQuoteScenario = symbol.RecordedQuoteScenario;
        // With no scenario the tick is forwarded unchanged and no statistics are kept.
        if (recordedQuoteScenario == null)
        {
            this.A(symbol, in raw, in adjusted);
            return true;
        }

        // Scenarios apply only to single, unaggregated ticks, so aggregated records are treated as
        // bad data.
        if (raw.SourceTickCount != 1 || raw.AggregateEndTimestamp != raw.Timestamp)
        {
            throw new InvalidDataException(StringTable.KJ());
        }

        // Value throws if either price is missing.
        decimal bid = raw.BidPrice.Value;
        decimal ask = raw.AskPrice.Value;
        decimal sourceSpread = ask - bid;
        if (!recordedQuoteScenario.IsNeutral)
        {
            try
            {
                decimal increment = C(symbol);
                // Example: bid 1.0000, ask 1.0002, multiplier 2, extra 0.0001, increment 0.0001.
                // Source spread 0.0002, target 0.0005, half widening 0.00015. The bid floors from
                // 0.99985 to 0.9998 and the ask ceils from 1.00035 to 1.0004, giving a spread of
                // 0.0006.
                decimal targetSpread = sourceSpread * recordedQuoteScenario.SpreadMultiplier + recordedQuoteScenario.AdditionalSpreadPrice;
                decimal halfWidening = (sourceSpread * (recordedQuoteScenario.SpreadMultiplier - 1m) + recordedQuoteScenario.AdditionalSpreadPrice) / 2m;
                decimal newBid = Math.Floor((bid - halfWidening) / increment) * increment;
                decimal newAsk = Math.Ceiling((ask + halfWidening) / increment) * increment;

                if (newBid <= 0m)
                {
                    throw new InvalidDataException(StringTable.Kj());
                }

                if (newAsk < newBid)
                {
                    throw new InvalidDataException(StringTable.Kj());
                }

                // Rounding only widens the quotes, so if either price moves inward the scenario
                // would narrow the spread (multiplier below 1 or negative extra), and it is
                // rejected.
                if (newBid > bid || newAsk < ask)
                {
                    throw new InvalidDataException(StringTable.Kj());
                }

                if (newAsk - newBid < targetSpread)
                {
                    throw new InvalidDataException(StringTable.Kj());
                }

                // The midpoint adds two halves, so the sum of the two prices is never formed.
                adjusted = raw with
                {
                    BidPrice = newBid,
                    AskPrice = newAsk,
                    Price = newBid / 2m + newAsk / 2m
                };
            }
            catch (OverflowException ex)
            {
                // Decimal overflow at extreme prices or multipliers is reported as bad data.
                throw new InvalidDataException(StringTable.KK(), ex);
            }
        }

        // Per-symbol statistics are created on first use. A counts every scenario tick, a counts
        // only non-neutral ones, and B counts ticks whose bid or ask changed.
        if (!aaj.TryGetValue(symbol.Symbol, out var statistics))
        {
            aaj[symbol.Symbol] = statistics = new();
        }

        decimal adjustedSpread = adjusted.AskPrice.Value - adjusted.BidPrice.Value;
        statistics.A++;
        if (!recordedQuoteScenario.IsNeutral)
        {
            statistics.a++;
        }

        if (bid != adjusted.BidPrice || ask != adjusted.AskPrice)
        {
            statistics.B++;
        }

        // The first timestamp is set once and the last is overwritten on every tick. Spread
        // minimum and maximum stay null until the first tick.
        statistics.aie ??= raw.Timestamp;
        statistics.aif = raw.Timestamp;
        statistics.aig = ((!statistics.aig.HasValue) ? sourceSpread : Math.Min(statistics.aig.Value, sourceSpread));
        statistics.aih = ((!statistics.aih.HasValue) ? sourceSpread : Math.Max(statistics.aih.Value, sourceSpread));
        statistics.aii = ((!statistics.aii.HasValue) ? adjustedSpread : Math.Min(statistics.aii.Value, adjustedSpread));
        statistics.b = ((!statistics.b.HasValue) ? adjustedSpread : Math.Max(statistics.b.Value, adjustedSpread));
        this.A(symbol, in raw, in adjusted);
        return true;
    }

    /// <summary>
    /// Sorting by ticker with ordinal comparison keeps audit output the same regardless of
    /// configuration order.
    /// </summary>
    private IReadOnlyList<RecordedQuoteScenarioAudit> J()
    {
        return (from symbol in xp.Symbols
            where symbol.RecordedQuoteScenario is { IsNeutral: false }
            select symbol).OrderBy(symbol => symbol.Symbol.Ticker, StringComparer.Ordinal).Select(D).ToArray();
    }

    /// <summary>
    /// Adds one entry per non-neutral scenario, holding the instrument id, spread multiplier and
    /// additional spread price.
    /// </summary>
    private void j()
    {
        foreach (SymbolConfig item in xp.Symbols.Where(symbol => symbol.RecordedQuoteScenario is { IsNeutral: false }))
        {
            xn.Add($"{StringTable.Kk()}{item.InstrumentId}{StringTable.KL()}{StringTable.iu()}{StringTable.KL()}{StringTable.Kl()}{item.RecordedQuoteScenario.SpreadMultiplier}{StringTable.KM()}{item.RecordedQuoteScenario.AdditionalSpreadPrice}{StringTable.Jy()}" + StringTable.Km());
        }
    }

    /// <summary>
    /// Every symbol must hold a defined policy value. Abstain additionally needs the same execution
    /// restrictions and tick source data as scenarios, but options and futures are not checked
    /// here.
    /// </summary>
    private static void C(BacktestConfig config, bool restrictedMode)
    {
        foreach (SymbolConfig item in config.Symbols)
        {
            if (!Enum.IsDefined(item.InvalidTickQuotePolicy))
            {
                throw new ArgumentException(StringTable.KN());
            }

            if (item.InvalidTickQuotePolicy == InvalidTickQuotePolicy.Abstain)
            {
                if (restrictedMode || config.BrokerManagedExecution || config.HistoricalQuoteExecution != null || item.IsCurrencyConversionOnly || item.SpreadModel != ExecutionSpreadModel.SourceBidAsk)
                {
                    throw new ArgumentException(StringTable.Kn());
                }

                if (!(item.SourceResolution ?? item.DataResolution).IsTick)
                {
                    throw new ArgumentException(StringTable.Kn());
                }
            }
        }
    }
}
