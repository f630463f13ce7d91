/*
 * Declares a loader that streams ticks asynchronously for one symbol between two dates for replay,
 * with optional cancellation.
 */
using WELVORO.Core.Models;

namespace WELVORO.Data.Loading;

/// <summary>Represents ITickReplayDataLoader.</summary>
public interface ITickReplayDataLoader
{
    IAsyncEnumerable<Tick> LoadTicksForReplayAsync(
        Symbol symbol,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default);
}
