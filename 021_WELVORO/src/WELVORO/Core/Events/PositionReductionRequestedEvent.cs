/*
 * Requests reducing a position by QuantityLots; Reason, PositionId and LocalWelvoroOrderId default
 * to null if omitted.
 */
namespace WELVORO.Core.Events;

using System;
using WELVORO.Core.Models;

public sealed record PositionReductionRequestedEvent(
    Symbol Symbol, decimal QuantityLots, DateTime RequestedAtUtc, string? Reason = null, long? PositionId = null, long? LocalWelvoroOrderId = null) : EngineEvent(RequestedAtUtc);
