/*
 * Checks an order's notional value against the symbol's minimum and maximum notional limits, and
 * declares the types used for Binance history downloads, their results and progress, and the
 * security master output. For a market order no price is given, so the current price is fetched
 * with a GET request for the symbol. Any breach throws an ArgumentException marked as not sent, so
 * the order is never submitted. When neither limit applies, the method returns before making any
 * request.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Security;
using App.Serialization;
using Google.Protobuf;
using OpenAPI.Net;
using Resources;

namespace WELVORO.Binance;

public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource
{
    private async Task SubmitOrderAsync(BinanceSymbol details, string orderType, decimal quantity, decimal? price, CancellationToken cancellationToken)
    {
        // Either of two order-type strings counts as a market order.
        bool isMarketOrder = orderType == StringTable.ResourceText67() || orderType == StringTable.ResourceText66();
        // A market order gets a limit only when the symbol's flag applies that limit to market
        // orders, and a limit of zero is treated as off.
        var minNotional = !isMarketOrder || details.ApplyMinNotionalToMarket ? details.MinNotional : 0m;
        var maxNotional = !isMarketOrder || details.ApplyMaxNotionalToMarket ? details.MaxNotional : 0m;
        // With both limits off, no price lookup is made.
        if (minNotional == 0m && maxNotional == 0m) return;
        if (isMarketOrder)
        {
            using var document = await SendRequestAsync(HttpMethod.Get, StringTable.ResourceText406(), new Dictionary<string, string> { [StringTable.ResourceText54()] = details.Symbol }, false, cancellationToken).ConfigureAwait(false);
            price = JsonElementExtensions.GetDecimalProperty(document.RootElement, StringTable.ResourceText77(), 0m);
        }
        // A null price counts as zero. For example, a price of 10 and a quantity of 3 give 30,
        // which fails a minimum of 50 or a maximum of 25.
        var orderNotional = price.GetValueOrDefault() * quantity;
        if ((maxNotional > 0m && orderNotional > maxNotional) || (minNotional > 0m && orderNotional < minNotional))
            throw LiveBrokerExceptionData.MarkSubmissionNotSent(new ArgumentException(StringTable.ResourceText407()));
    }
}

public sealed class BinanceDownloadRequest
{
    public IReadOnlyList<string> Symbols { get; init; } = Array.Empty<string>();
    public BinanceDownloadResolution Resolution { get; init; } = BinanceDownloadResolution.Minute;
    public DateTime FromDate { get; init; }
    public DateTime ToDate { get; init; }
    public bool ResumeIfPossible { get; init; } = true;
    public int MaxDegreeOfParallelism { get; init; } = 1;
}

public sealed class BinanceDownloadResult
{
    /// <summary>
    /// Success holds only when no symbol has an error entry.
    /// </summary>
    public bool Success => Errors.Count == 0;
    public int SuccessfulSymbols { get; init; }
    public long TotalBars { get; init; }
    public Dictionary<string, string> Errors { get; init; } = new();
}

public sealed class BinanceDownloadProgressEvent : EventArgs
{
    public string? Symbol { get; init; }
    public int TotalSymbols { get; init; }
    public int CompletedSymbols { get; init; }
    public int AttemptedSymbols { get; init; }
    public int FailedSymbols { get; init; }
    public long BarsDownloaded { get; init; }
    public Dictionary<string, string> Errors { get; init; } = new();
}

public sealed record BinanceSecurityMasterResult(
    bool Success,
    int SymbolCount,
    string SymbolsPath,
    string SchedulePath);
