/*
 * Fetches each distinct plan key of a batch job once, concurrently, and returns the non-null fetch
 * results as strings in ordinal order.
 */
using WELVORO.Optimization;

namespace WELVORO.Api.Services;

public sealed partial class BatchOptimizationService : IDisposable, IAsyncDisposable
{
  public async Task<IReadOnlyList<string>> EnqueueAsync(BatchOptimizationJob job)
  {
    var context = new PlanFetchContext();
    context.Service = this;
    context.Job = job;
    // ToList makes ShouldFetch run over every key before the first FetchAsync starts.
    var results = await Task.WhenAll(context.Job.Plans
      .Select(DelegateCache.DelegateHolder.SelectPlanKey)
      .Where(DelegateCache.DelegateHolder.HasPlanKey)
      .Cast<string>()
      .Distinct(StringComparer.Ordinal)
      .Where(context.ShouldFetch)
      .ToList()
      .Select(context.FetchAsync)).ConfigureAwait(false);
    return results
      .Where(DelegateCache.DelegateHolder.HasResult)
      .Cast<string>()
      .OrderBy(DelegateCache.DelegateHolder.SortKey, StringComparer.Ordinal)
      .ToList();
  }
}
