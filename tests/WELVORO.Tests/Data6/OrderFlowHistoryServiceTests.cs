using Microsoft.AspNetCore.Http;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using Xunit;

namespace WELVORO.Tests.Data6;

/// <summary>An order-flow history request names its provider and symbol before any query is read.</summary>
public sealed class OrderFlowHistoryServiceTests
{
    [Theory]
    [InlineData("", "ES")]
    [InlineData("rithmic", " ")]
    public void A_request_without_provider_or_symbol_is_a_400(string provider, string symbol)
    {
        var service = new OrderFlowHistoryService(new OrderFlowHistorySourceRegistry([], new WelvoroConfiguration()));
        var error = Assert.Throws<OrderFlowHistoryException>(() => service.Get(provider, symbol, QueryCollection.Empty, default));
        Assert.Equal(400, error.StatusCode);
    }
}
