using System.Runtime.CompilerServices;

namespace WELVORO.Core.Models;

/// <summary>
/// Scopes run-aware entity id allocation to the current async execution flow.
/// </summary>
public sealed class RunEntityIdScope : IDisposable
{
    private readonly RunState? _previous;
    private bool _disposed;

    private sealed class RunState
    {
        public long TcnEntityIdCounter;
        public long PlannedEntityIdCounter;
        public long OrderIdCounter;
        public long TradeIdCounter;
        public bool ScopedTcnEntityIdsActive;
    }

    /// <summary>
    /// Each async flow reads its own value. Tasks started inside a scope share its RunState, so the
    /// counters are bumped with Interlocked.
    /// </summary>
    private static readonly AsyncLocal<RunState?> Current = new();

    private RunEntityIdScope()
    {
        _previous = Current.Value;
        // Each scope gets fresh counters, so its first id is 1 and nested scopes do not continue
        // the outer sequence.
        Current.Value = new RunState();
    }

    /// <summary>Begins a run-scoped id generation context.</summary>
    public static RunEntityIdScope Begin() => new();

    /// <summary>Next TCN-predicted raft entity id.</summary>
    internal static long NextTcnEntityId(ref long fallbackTcnCounter)
    {
        var scope = Current.Value;
        if (scope is null)
            return Interlocked.Increment(ref fallbackTcnCounter);

        // While scoped TCN ids are on, every TCN id is 0 and the counter does not advance.
        return scope.ScopedTcnEntityIdsActive
            ? 0L
            : Interlocked.Increment(ref scope.TcnEntityIdCounter);
    }

    /// <summary>Sets the scoped TCN flag of the current run scope.</summary>
    internal static void SetScopedTcnEntityIdsActive(bool active)
    {
        var scope = Current.Value;
        if (scope is null)
        {
            // Turning the flag off with no scope open does nothing; only turning it on requires a
            // scope.
            if (!active)
                return;
            throw new InvalidOperationException("RunEntityIdScope.Begin must be active before enabling scoped TCN ids.");
        }

        scope.ScopedTcnEntityIdsActive = active;
    }

    /// <summary>Next planned raft entity id. Uses the run scope when open; otherwise the caller fallback.</summary>
    /// <summary>
    /// Switches the open scope to database entity ids, which the database assigns, so the scope
    /// hands out TCN id 0 meanwhile.
    /// </summary>
    public static void SwitchDbMode(bool active) => SetScopedTcnEntityIdsActive(active);

    internal static long NextPlannedEntityId(ref long fallbackPlannedCounter)
    {
        var scope = Current.Value;
        return scope is not null
            ? Interlocked.Increment(ref scope.PlannedEntityIdCounter)
            : Interlocked.Increment(ref fallbackPlannedCounter);
    }

    /// <summary>Next order id. Uses the run scope when open; otherwise the caller fallback.</summary>
    internal static long AllocateNext(ref long fallbackCounter)
    {
        var scope = Current.Value;
        return scope is not null
            ? Interlocked.Increment(ref scope.OrderIdCounter)
            : Interlocked.Increment(ref fallbackCounter);
    }

    /// <summary>Next trade id. Uses the run scope when open; otherwise the caller fallback.</summary>
    internal static long NextTradeId(ref long fallbackCounter)
    {
        var scope = Current.Value;
        return scope is not null
            ? Interlocked.Increment(ref scope.TradeIdCounter)
            : Interlocked.Increment(ref fallbackCounter);
    }

    public void Dispose()
    {
        // A second restore would overwrite any scope opened after the first Dispose.
        if (_disposed)
            return;

        Current.Value = _previous;
        _disposed = true;
    }
}
