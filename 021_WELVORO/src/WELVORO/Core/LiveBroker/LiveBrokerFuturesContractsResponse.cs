/*
 * Wraps contract DTOs for two responses: a required contract list, and a single contract that may
 * be null.
 */
using WELVORO.Core.Futures;

namespace WELVORO.Core.LiveBroker;

public sealed class LiveBrokerFuturesContractsResponse
{
    public required List<LiveBrokerFuturesContractDto> Contracts { get; init; }
}

public sealed class LiveBrokerFuturesContractSpecResponse
{
    public LiveBrokerFuturesContractDto? Contract { get; init; }
}
