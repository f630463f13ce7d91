using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// One page of a chart's bar history: the history's total bar count, the page's bars, the
/// identity of the stored artifact they were read from and the source's end, in UTC ticks.
/// </summary>
public sealed record BarPage(int TotalCount, IReadOnlyList<BarDto> Bars, string Identity, long? SourceEndUtcTicks);
