/*
 * Immutable record of one order's status before and after finalization, its submission time and a
 * reason, all required at construction.
 */
using System;

namespace WELVORO.Engine;

public sealed record TerminalOrderDisposition
{
    public required long OrderId { get; init; }
    public required DateTime SubmittedUtc { get; init; }
    public required string StatusBeforeFinalization { get; init; }
    public required string StatusAfterFinalization { get; init; }
    public required string Reason { get; init; }
}
