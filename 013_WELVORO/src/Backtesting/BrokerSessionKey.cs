/*
 * Record identifying a broker session, whose equality includes the client object itself.
 */
using WELVORO.Core.LiveBroker;

namespace Backtesting;

internal sealed record BrokerSessionKey(
    string Broker,
    string Environment,
    long AccountId,
    string Host,
    ILiveBrokerClient Client,
    bool IsLive);
