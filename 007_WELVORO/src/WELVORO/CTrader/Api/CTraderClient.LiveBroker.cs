using System;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;

namespace WELVORO.CTrader.Api;

/// <summary>
/// The cTrader client is a live broker client: its connection, account, orders, history, spots
/// and events are the members ILiveBrokerClient names.
/// </summary>
public sealed partial class CTraderClient : ILiveBrokerClient
{
    /// <summary>A cTrader account holds no simulation state to reset.</summary>
    public Task ResetSimulationStateAsync(CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException("A cTrader account has no simulation state to reset.");
}
