/*
 * Requests closing a position by id; Reason may be omitted (null).
 */
namespace WELVORO.Core.Events;

using System;
using WELVORO.Core.Models;

public sealed record ClosePositionRequestedEvent(
    Symbol Symbol, long PositionId, DateTime RequestedAtUtc, string? Reason = null) : EngineEvent(RequestedAtUtc);
