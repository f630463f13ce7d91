using System.Collections.Frozen;
using WELVORO.Core;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Engine;

/// <summary>
/// Server-side adapter from a public instrument declaration to the exact internal
/// configuration and data assets used by a run.
/// </summary>
public interface IRunInstrumentResolver
{
    ResolvedRunInstrument Resolve(
        InstrumentDeclaration declaration,
        DateTime addedAtUtc);

    /// <summary>
    /// By default this runs the synchronous Resolve and ignores the token. Implementations that
    /// load data asynchronously override it.
    /// </summary>
    ValueTask<ResolvedRunInstrument> ResolveAsync(
        InstrumentDeclaration declaration,
        DateTime addedAtUtc,
        CancellationToken cancellationToken = default)
        => ValueTask.FromResult(Resolve(declaration, addedAtUtc));
}

/// <summary>
/// Runtime-only materialization for a single accepted request item. Consumers
/// must add <see cref="OnAccepted"/> after the queue/workload succeeds.
/// </summary>
public sealed record ResolvedRunInstrument
{
    /// <summary>
    /// Only Configuration and DataLoader must be set. Every other member may be left null.
    /// </summary>
    public required SymbolConfig Configuration { get; init; }
    public required IDataLoader DataLoader { get; init; }
    public IHistoricalExecutionQuoteSource? ExecutionQuoteSource { get; init; }
    public ResolvedCurrencyConversionAddition? CurrencyConversion { get; init; }
    public Action<SymbolConfig>? OnAccepted { get; init; }
    /// <summary>
    /// These hooks are optional and may be null, so callers check each one before invoking it.
    /// </summary>
    public Func<SymbolConfig, CancellationToken, Task>? PrepareAsync { get; init; }
    public Func<SymbolConfig, CancellationToken, Task>? CommitAsync { get; init; }
    public Func<SymbolConfig, CancellationToken, Task>? RollbackAsync { get; init; }
}
