/*
 * Builds indicator data for a slice of backtest bars and hashes the identity of a portfolio
 * instrument. The indicator path maps each bar to its timeframe window bounds, limits the load
 * range by the earlier cutoff, loads stored series through the serializer, aligns them to the
 * windows and has the serializer build the result. The hash is a SHA-256 over length-prefixed
 * identity fields.
 */
using System.Security.Cryptography;
using System.Text;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Api.Models;
using WELVORO.Api.Services;

public partial class Program
{
    internal static ChartIndicatorBuildResult BuildChartIndicators(
        ResultSerializer serializer,
        string jobId,
        BacktestInstrumentRequest instrument,
        IReadOnlyList<BarDto> bars,
        int skip,
        int take,
        ChartIndicatorDeclarations declarations,
        DateTime sourceCutoffUtc,
        DateTime? requestCutoffUtc)
    {
        var window             = bars.Skip(skip).Take(take).ToList();
        // An empty slice returns at once, before any timeframe parsing or loading.
        if (window.Count == 0)
            return new ChartIndicatorBuildResult([], []);

        var timeframe = Timeframe.Parse(instrument.DataResolution);

        var windows= window.Select(b => {
            var barStart    = timeframe.FromString(b.Timestamp.ToUniversalTime());
            var windowStart = timeframe.FromString(b.Timestamp.ToUniversalTime());
            var windowEnd   = timeframe.UpToString(b.Timestamp.ToUniversalTime());
            return (barStart, windowStart, windowEnd);
        }).ToArray();

        // The request cutoff wins only when it is earlier: request 10:00 against source 12:00
        // gives 10:00, while a null request gives the source cutoff.
        var effectiveCutoffUtc = requestCutoffUtc.HasValue && requestCutoffUtc.GetValueOrDefault() < sourceCutoffUtc
            ? requestCutoffUtc.GetValueOrDefault()
            : sourceCutoffUtc;

        // One tick before the last window's end keeps the range inside that window; the cutoff can
        // shorten it further.
        var rangeEnd = windows[^1].Item3.AddTicks(-1L);
        if (effectiveCutoffUtc < rangeEnd)
            rangeEnd = effectiveCutoffUtc;

        // A null load becomes an empty array so alignment always gets a sequence.
        var loaded = serializer.LoadChartIndicators(jobId, instrument.Id, instrument.DataResolution
            ,
            windows[0].Item2,
            rangeEnd)
            ?? Array.Empty<ChartIndicatorSeriesDto>();

        var evaluated  = AlignIndicatorPoints(loaded, windows, effectiveCutoffUtc);
        return serializer.BuildChartIndicatorResult(jobId, instrument.Id, evaluated, declarations.Indicators);
    }

    internal static string ComputeInstrumentHash(PortfolioArtifactInstrumentDescriptor member)
    {
        var sb4=new StringBuilder();
       
            foreach (var value in new[]
            {
                member.Instrument.Symbol, TradingVenueSymbolResolver.ResolveForDataFeed(member.Instrument.Symbol, member.Instrument.DataFeedId).ToString(),
                member.ExecutionAccount.BrokerId, member.ExecutionAccount.Id, member.ExecutionAccount.BrokerAccountId,
                member.ExecutionAccount.AccountCurrency, member.Instrument.DataFeedId,
                member.Instrument.DataFeedAccountId ?? string.Empty, member.Instrument.HistoricalAdjustmentMode,
                member.MarketDataIdentity
            })
            {
                // The length prefix keeps field boundaries distinct, so "ab","c" and "a","bc" give
                // different input.
                sb4.Append(value.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':').Append(value);
            }


        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb4.ToString()))).ToLowerInvariant();
    }
}
