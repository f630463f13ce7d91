using WELVORO.Core.Configuration;
using Microsoft.Extensions.Logging;
using WalkForwardAudit;

namespace App.Datafeeds;

internal sealed partial class BinanceHistoryProvider
{
    public BinanceHistoryProvider(Func<WelvoroConfiguration> configurationAccessor, ILoggerFactory loggerFactory)
    {
        _configurationAccessor = configurationAccessor;
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// The configured Binance settings; the request's account id must name a profile (demo, paper
    /// or live), else ArgumentException.
    /// </summary>
    private BinanceApiConfiguration ResolveConfiguration(HistoryRequest request)
    {
        BinanceApiConfiguration.NormalizeProfile(request.AccountId);
        return _configurationAccessor().Binance ?? throw new InvalidOperationException("Binance is not configured.");
    }
}
