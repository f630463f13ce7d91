using WELVORO.Core.Futures;

namespace Backtesting;

/// <summary>
/// The platform's futures auto-roll plan: whether rolling is on by default and the roll time per
/// product family. The default plan rolls nothing and names no times.
/// </summary>
internal sealed record FuturesAutoRollPlan(bool AutoRollDefault, IReadOnlyDictionary<FuturesProductFamily, TimeOnly> ExecutionTimes)
{
    public static FuturesAutoRollPlan Default { get; } = new(false, new Dictionary<FuturesProductFamily, TimeOnly>());
}
