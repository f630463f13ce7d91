/*
 * Compares an engine backtest with a cTrader backtest at three levels: swap settings, closed-trade
 * records and summary figures. CompareSwaps first ties the engine run to the exact swap-rate file
 * by SHA-256. It then accepts differing symbol swap settings only when both reports charged no
 * swaps and HeldOverSwap flags no trade. ProjectClosedTrades turns engine trades into validated
 * TradeRecord values, which ComputeTradesHash fingerprints and DescribeTradeDifference with
 * FormatTrade explain when two lists diverge. CompareSummaries rounds money to the account's
 * currency digits and returns one of three verdict messages. Rule violations throw
 * InvalidDataException instead of returning a verdict.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WELVORO.Api.Models;
using WELVORO.Core.Models;
using WELVORO.Engine.Portfolio;

namespace WELVORO.Api.Services
{
    public sealed partial class CTraderComparisonService : IDisposable, IAsyncDisposable
    {
        internal static string CompareSwaps(CTraderComparisonRequest request, BacktestReport engineReport, BacktestReport cTraderReport)
        {
            // The checks run in a fixed order: a swap file path must be given, the engine report
            // must carry a recorded hash, and that hash must match the file, all before any
            // settings are loaded.
            if (string.IsNullOrWhiteSpace(request.SwapRatesPath))
            {
                throw new InvalidDataException(Localization.Messages.oZ());
            }

            if (string.IsNullOrWhiteSpace(engineReport.SwapRatesSha256))
            {
                throw new InvalidDataException(Localization.Messages.oz());
            }

            // Hashing before loading means the settings below are read from the same file bytes
            // the engine used, so a file edited after the run fails here instead of being compared
            // silently.
            string swapRatesHash = FileSha256(request.SwapRatesPath);
            if (!string.Equals(engineReport.SwapRatesSha256, swapRatesHash, StringComparison.Ordinal))
            {
                throw new InvalidDataException(Localization.Messages.PA());
            }

            SwapSymbolSettings configured = SwapRates.Load(request.SwapRatesPath).GetRequiredSettings(request.Symbol);
            ComparisonKey reported = cTraderReport.ReportedSymbol ?? throw new InvalidDataException(Localization.Messages.Pa());

            // All eight fields must be equal; one differing field, such as TripleSwapDay alone,
            // sends the comparison down the fallback path below.
            bool settingsMatch = configured.LongRate == reported.SwapLong
                && configured.ShortRate == reported.SwapShort
                && configured.CalculationType == reported.SwapCalculationType
                && configured.TripleSwapDay == reported.TripleSwapDay
                && configured.SwapPeriodHours == reported.SwapPeriodHours
                && configured.SwapTimeMinutesUtc == reported.SwapTimeMinutesUtc
                && configured.SkipSwapPeriods == reported.GracePeriods
                && configured.ChargeSwapAtWeekends == reported.WeekendSwaps;
            if (settingsMatch)
            {
                return Localization.Messages.PB();
            }

            // A settings mismatch is tolerated only if neither report charged any swap, because a
            // nonzero total in either means the differing settings could have shaped the result.
            if (engineReport.TotalSwaps != decimal.Zero || cTraderReport.TotalSwaps != decimal.Zero)
            {
                throw new InvalidDataException(Localization.Messages.Pb());
            }

            // Rebuilds settings from cTrader's reported values so that HeldOverSwap can be run
            // with them as well as with the configured ones.
            SwapSymbolSettings reportedSettings = new SwapSymbolSettings()
            {
                SymbolId = 1L,
                Symbol = reported.Symbol,
                LongRate = reported.SwapLong,
                ShortRate = reported.SwapShort,
                CalculationType = reported.SwapCalculationType,
                TripleSwapDay = reported.TripleSwapDay,
                SwapPeriodHours = reported.SwapPeriodHours,
                SwapTimeMinutesUtc = reported.SwapTimeMinutesUtc,
                SkipSwapPeriods = reported.GracePeriods,
                ChargeSwapAtWeekends = reported.WeekendSwaps
            };

            // The four calls test each report's trades under each settings set, and a flag from
            // any one of them rejects the run.
            if (HeldOverSwap(engineReport.Trades, configured)
                || HeldOverSwap(engineReport.Trades, reportedSettings)
                || HeldOverSwap(cTraderReport.Trades, configured)
                || HeldOverSwap(cTraderReport.Trades, reportedSettings))
            {
                throw new InvalidDataException(Localization.Messages.PC());
            }

            return Localization.Messages.PB();
        }

        /// <summary>
        /// Skips open trades and keeps the input order. A closed trade missing its exit time, exit
        /// price or gross profit throws, with the trade Id in the message. expectedCount presizes
        /// the list, and RequireTradeCount checks the final count.
        /// </summary>
        private static IReadOnlyList<TradeRecord> ProjectClosedTrades(IReadOnlyList<Trade> trades, int expectedCount)
        {
            ArgumentNullException.ThrowIfNull(trades, Localization.Messages.gn());
            List<TradeRecord> records = new List<TradeRecord>(expectedCount);
            foreach (Trade trade in trades)
            {
                if (trade.IsOpen)
                {
                    continue;
                }

                if (!trade.ExitTime.HasValue || !trade.ExitPrice.HasValue || !trade.GrossProfit.HasValue)
                {
                    throw new InvalidDataException($"{Localization.Messages.Pe()}{trade.Id}{Localization.Messages.PF()}");
                }

                // The label carries the trade Id into every error raised by the direction and time
                // checks below.
                string label = $"{Localization.Messages.Pe()}{trade.Id}";
                string direction = ToBuyOrSell(trade.Direction.ToString(), label);
                ValidateTradeTimes(trade.EntryTime, trade.ExitTime.Value, trade.EntryPrice, trade.ExitPrice.Value, trade.Quantity, label);
                records.Add(new TradeRecord(direction, trade.EntryTime, trade.ExitTime.Value, trade.EntryPrice, trade.ExitPrice.Value, trade.Quantity, trade.GrossProfit.Value));
            }

            return RequireTradeCount(records, expectedCount);
        }

        /// <summary>
        /// Both times must be DateTimeKind.Utc, so Local or Unspecified values are rejected rather
        /// than compared as if they were UTC. Exit may equal entry, so a zero-length trade passes.
        /// Prices and quantity must be strictly positive, so zero fails.
        /// </summary>
        private static void ValidateTradeTimes(DateTime entryTimeUtc, DateTime exitTimeUtc, decimal entryPrice, decimal exitPrice, decimal quantity, string label)
        {
            if (entryTimeUtc.Kind != DateTimeKind.Utc || exitTimeUtc.Kind != DateTimeKind.Utc)
            {
                throw new InvalidDataException(label + Localization.Messages.Pg());
            }

            if (exitTimeUtc < entryTimeUtc)
            {
                throw new InvalidDataException(label + Localization.Messages.PH());
            }

            if (entryPrice <= decimal.Zero || exitPrice <= decimal.Zero)
            {
                throw new InvalidDataException(label + Localization.Messages.Ph());
            }

            if (quantity <= decimal.Zero)
            {
                throw new InvalidDataException(label + Localization.Messages.PI());
            }
        }

        /// <summary>
        /// Writes one line per trade with pipe-joined fields. Times are written as raw Ticks and
        /// decimals in the shared format with the invariant culture, so the same trades hash
        /// identically on any machine culture. The result is lowercase hex. The hash depends on
        /// order: swapping two trades changes it.
        /// </summary>
        private static string ComputeTradesHash(IReadOnlyList<TradeRecord> trades)
        {
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            foreach (TradeRecord trade in trades)
            {
                string line = string.Join(
                    '|',
                    trade.Direction,
                    trade.EntryTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture),
                    trade.ExitTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture),
                    trade.EntryPrice.ToString(Localization.Messages.Dp(), CultureInfo.InvariantCulture),
                    trade.ExitPrice.ToString(Localization.Messages.Dp(), CultureInfo.InvariantCulture),
                    trade.Quantity.ToString(Localization.Messages.Dp(), CultureInfo.InvariantCulture),
                    trade.GrossProfit.ToString(Localization.Messages.Dp(), CultureInfo.InvariantCulture)) + Localization.Messages.Pi();
                // Each line is hashed as it is built, so no full text of all trades is kept in
                // memory.
                hash.AppendData(Encoding.UTF8.GetBytes(line));
            }

            return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }

        /// <summary>
        /// Returns null only when the lists have equal length and no pair differs. Otherwise it
        /// reports the first differing pair by 1-based position, or, if the shorter list is a
        /// prefix of the longer, the two counts; for example, with 3 and 5 trades and the first 3
        /// equal, it reports 3 against 5.
        /// </summary>
        private static string DescribeTradeDifference(IReadOnlyList<TradeRecord> first, IReadOnlyList<TradeRecord> second)
        {
            int common = Math.Min(first.Count, second.Count);
            for (int i = 0; i < common; i++)
            {
                if (first[i] != second[i])
                {
                    return $"{Localization.Messages.PJ()}{i + 1}{Localization.Messages.Pj()}{FormatTrade(first[i])}{Localization.Messages.PK()}{FormatTrade(second[i])}";
                }
            }

            if (first.Count == second.Count)
            {
                return null;
            }

            return $"{Localization.Messages.Pk()}{first.Count}{Localization.Messages.PL()}{second.Count}";
        }

        /// <summary>
        /// Unlike the hash, these ToString calls pass no culture, so the output follows the current
        /// culture; it is meant for reading only.
        /// </summary>
        private static string FormatTrade(TradeRecord trade)
        {
            return string.Concat(
                trade.Direction,
                Localization.Messages.BI(),
                trade.Quantity.ToString(Localization.Messages.Dp()),
                Localization.Messages.BI(),
                trade.EntryTimeUtc.ToString(Localization.Messages.DQ()),
                Localization.Messages.Pl(),
                trade.EntryPrice.ToString(Localization.Messages.Dp()),
                Localization.Messages.PM(),
                trade.ExitTimeUtc.ToString(Localization.Messages.DQ()),
                Localization.Messages.Pl(),
                trade.ExitPrice.ToString(Localization.Messages.Dp()),
                Localization.Messages.BI(),
                Localization.Messages.Pm(),
                trade.GrossProfit.ToString(Localization.Messages.Dp()));
        }

        /// <summary>
        /// The cTrader report's currency digits must be between 0 and 28, which is the range of
        /// scale a decimal can hold.
        /// </summary>
        internal static string CompareSummaries(BacktestReport engineReport, BacktestReport cTraderReport)
        {
            int? digits = cTraderReport.AccountCurrencyDigits;
            if (!digits.HasValue || digits.Value < 0 || digits.Value > 28)
            {
                throw new InvalidDataException(Localization.Messages.PN());
            }

            int precision = digits.Value;
            decimal returnDifference = Math.Abs(cTraderReport.TotalReturnPct - engineReport.TotalReturnPct);
            int tradeCountDifference = Math.Abs(cTraderReport.TotalTrades - engineReport.TotalTrades);
            decimal drawdownDifference = Math.Abs(cTraderReport.MaxDrawdownPct - engineReport.MaxDrawdownPct);

            // Net profit and swaps are compared after rounding to the account's precision. The
            // trade count must match exactly, and SequenceEqual requires the same trades in the
            // same order.
            bool identical = RoundAwayFromZero(cTraderReport.NetProfit, precision) == RoundAwayFromZero(engineReport.NetProfit, precision)
                && RoundAwayFromZero(cTraderReport.TotalSwaps, precision) == RoundAwayFromZero(engineReport.TotalSwaps, precision)
                && tradeCountDifference == 0
                && engineReport.Trades.SequenceEqual(cTraderReport.Trades);
            if (!identical)
            {
                return Localization.Messages.PO();
            }

            // The limit is inclusive: return percentages of 5.0004 and 5.0014 differ by exactly
            // 0.001 and still pass. A larger gap in either return or drawdown gives the third
            // verdict.
            if (returnDifference <= 0.001m && drawdownDifference <= 0.001m)
            {
                return Localization.Messages.PB();
            }

            return Localization.Messages.Pn();
        }
    }
}
