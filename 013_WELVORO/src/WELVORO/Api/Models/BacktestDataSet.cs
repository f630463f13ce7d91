namespace WELVORO.Api.Models;

/// <summary>One market-data binding of a run's instrument (the files a loader reads for it).</summary>
public sealed record BacktestDataSet;
