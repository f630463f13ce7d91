using Microsoft.AspNetCore.Http;
using WELVORO.Api.Endpoints;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.LiveBroker;
using Xunit;

namespace WELVORO.Tests.LiveCore;

public sealed class LiveMarketDepthEnableTests
{
    private static (int?, string?) Answer(IResult? result) =>
        ((result as IStatusCodeHttpResult)?.StatusCode, ((result as IValueHttpResult)?.Value as ErrorResponse)?.ErrorCode);

    /// <summary>
    /// A missing body is refused before the service is asked; each depth failure keeps its own
    /// code, though the depth and market-by-order refusals are NotSupportedExceptions too, and a
    /// failure the route does not know is left to propagate.
    /// </summary>
    [Fact]
    public async Task Enable_failures_map_to_their_own_codes_and_an_unknown_one_propagates()
    {
        Assert.Equal((400, "market_depth_invalid_request"), Answer(await LiveMarketDepthEndpoints.EnableAsync("s", null, null!, default)));
        Assert.Equal((400, "market_depth_unavailable"), Answer(LiveMarketDepthEndpoints.MapEnableFailure(new LiveMarketDepthNotSupportedException("no depth"))));
        Assert.Equal((400, "market_depth_not_supported"), Answer(LiveMarketDepthEndpoints.MapEnableFailure(new LiveMarketByOrderNotSupportedException("no book"))));
        Assert.Equal((400, "market_depth_invalid_request"), Answer(LiveMarketDepthEndpoints.MapEnableFailure(new ArgumentOutOfRangeException("levels"))));
        Assert.Equal((403, "market_depth_permission_denied"), Answer(LiveMarketDepthEndpoints.MapEnableFailure(new LiveBrokerMarketDataPermissionDeniedException("denied"))));
        Assert.Equal((400, "not_supported_live_advanced_control"), Answer(LiveMarketDepthEndpoints.MapEnableFailure(new TimeoutException())));
        Assert.Null(LiveMarketDepthEndpoints.MapEnableFailure(new IOException()));
    }
}
