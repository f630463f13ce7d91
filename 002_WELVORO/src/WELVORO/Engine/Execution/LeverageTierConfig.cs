/*
 * One leverage tier, pairing a notional ceiling with the leverage it allows.
 */
using System.Runtime.CompilerServices;

namespace WELVORO.Engine.Execution;

public sealed record LeverageTierConfig
{
    public required decimal UpToNotional { get; init; }
    public required decimal Leverage { get; init; }
}
