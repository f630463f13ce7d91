using WELVORO.Api.Models;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Endpoints;

public static partial class BinanceEndpoints
{
    /// <summary>A background download: its counters, outcome and cancellation source.</summary>
    private sealed class BinanceDownloadJob
    {
        public required string Id { get; init; }
        public required string Profile { get; init; }
        public string Status { get; set; } = "Running";
        public DateTime StartedAt { get; init; }
        public DateTime? CompletedAt { get; set; }
        public double ProgressPercent { get; set; }
        public string? CurrentSymbol { get; set; }
        public int CompletedSymbols { get; set; }
        public int TotalSymbols { get; set; }
        public long BarsDownloaded { get; set; }
        public IReadOnlyCollection<KeyValuePair<string, string>> Errors { get; set; } = [];
        public string? Error { get; set; }
        public CancellationTokenSource? CancellationSource { get; set; }
    }

    /// <summary>The configured Binance section with the request's non-blank overrides applied.</summary>
    private static BinanceApiConfiguration BuildConfiguration(WelvoroConfiguration configuration, BinanceConnectionApiRequest? request)
    {
        var source = configuration.Binance ?? new BinanceApiConfiguration();
        var result = new BinanceApiConfiguration
        {
            ApiKey = string.IsNullOrWhiteSpace(request?.ApiKey) ? source.ApiKey : request.ApiKey,
            ApiSecret = string.IsNullOrWhiteSpace(request?.ApiSecret) ? source.ApiSecret : request.ApiSecret,
            Profile = source.Profile,
            IsDemo = request?.IsDemo ?? source.IsDemo,
            BaseUrl = string.IsNullOrWhiteSpace(request?.BaseUrl) ? source.BaseUrl : request.BaseUrl,
            WebSocketUrl = source.WebSocketUrl,
            AccountCurrency = source.AccountCurrency,
        };
        if (!string.IsNullOrWhiteSpace(request?.ProfileId))
        {
            result.Profile = BinanceApiConfiguration.NormalizeProfile(request.ProfileId);
            result.IsDemo = result.Profile == "demo";
        }
        return result;
    }
}
