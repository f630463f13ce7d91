namespace WELVORO.Api.Models;

/// <summary>One signal of a session's history, numbered from 1 in the order it came.</summary>
public sealed record ManualForwardSignalEntry
{
    public long Id { get; init; }
    public ManualForwardSignalDto Signal { get; init; } = new();
}
