namespace WELVORO.Api.Models;

/// <summary>Starts the local Broker Relay host on the relay address of the LiveBrokerRelay settings.</summary>
public sealed record StartLocalBrokerRelayRequest;
