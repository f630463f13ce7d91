/*
 * Requests cancelling a broker order; RequestedAtUtc is passed to EngineEvent.
 */
namespace WELVORO.Core.Events;

using System;
using WELVORO.Core.Models;

public sealed record CancelBrokerOrderRequestedEvent(
    Symbol Symbol, long BrokerOrderId, DateTime RequestedAtUtc) : EngineEvent(RequestedAtUtc);
