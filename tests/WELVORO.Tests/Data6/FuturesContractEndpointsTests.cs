/*
 * Calls the futures contract endpoint methods directly with a fake contract listing and checks the
 * results they return. A year-month expiry picks the matching contract once the root and exchange
 * are normalized, an unmatched month gives 404 and a blank root gives 400. StatusOf runs a
 * returned IResult against a bare HTTP context to read its status code.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Endpoints;
using WELVORO.Core.Futures;
using WELVORO.Core.LiveBroker;
using Xunit;

namespace WELVORO.Tests.Data6;

/// <summary>The futures contract routes over a broker's listing: an expiry month picks its contract, a blank code is refused.</summary>
public sealed class FuturesContractEndpointsTests
{
    /// <summary>
    /// Lists the same two contracts whatever root and exchange are asked for. The spec lookup
    /// returns null and the roll call throws, so the symbol the test reads can only come from the
    /// listing.
    /// </summary>
    private sealed class Listing : ILiveBrokerFuturesContractSource
    {
        /// <summary>
        /// The expiration comes from the yyyymm contract month, split by / 100 into the year and by
        /// % 100 into the month, fixed on day 15.
        /// </summary>
        private static FuturesContractSpec Spec(string symbol, int month) => new()
        {
            ProviderId = "rithmic", Symbol = symbol, Exchange = "CME", Root = "ES", ContractMonth = month,
            ExpirationDate = new DateOnly(month / 100, month % 100, 15), PointValue = 50m, TickSize = 0.25m, PriceDigits = 2,
        };

        public Task<IReadOnlyList<FuturesContractSpec>> GetFuturesContractsAsync(string root, string exchange, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<FuturesContractSpec>>([Spec("ESH5", 202503), Spec("ESM5", 202506)]);

        public Task<FuturesContractSpec> GetFuturesContractSpecAsync(string symbol, string exchange, CancellationToken cancellationToken = default)
            => Task.FromResult<FuturesContractSpec>(null!);

        public Task<FuturesRollRecommendation> GetFuturesRollRecommendationAsync(string root, string exchange, FuturesRollPolicy? policy = null, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }

    private static async Task<int> StatusOf(IResult result)
    {
        // Executing a result resolves a logger from RequestServices, so logging is registered, and
        // the memory stream gives a JSON body somewhere to be written.
        var context = new DefaultHttpContext { RequestServices = new ServiceCollection().AddLogging().BuildServiceProvider() };
        context.Response.Body = new MemoryStream();
        await result.ExecuteAsync(context);
        return context.Response.StatusCode;
    }

    [Fact]
    public async Task An_expiry_month_picks_its_contract_and_a_blank_code_is_refused()
    {
        // Root " es " and exchange "cme" still match, and the year-month form maps to
        // ContractMonth 202506, the second listed contract.
        var spec = await FuturesContractEndpoints.GetFuturesContractSpec(" es ", new Listing(), "cme", "2025-06");
        Assert.Equal("ESM5", Assert.IsType<Microsoft.AspNetCore.Http.HttpResults.Ok<FuturesContractSpec>>(spec).Value!.Symbol);
        // No listed contract has month 202509, so the lookup answers 404.
        Assert.Equal(404, await StatusOf(await FuturesContractEndpoints.GetFuturesContractSpec("ES", new Listing(), null, "2025-09")));
        Assert.Equal(400, await StatusOf(await FuturesContractEndpoints.GetFuturesContracts(" ", new Listing())));
    }
}
