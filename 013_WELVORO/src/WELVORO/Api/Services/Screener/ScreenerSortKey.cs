namespace WELVORO.Api.Services.Screener;

/// <summary>A column to order screener rows by, and its direction.</summary>
public sealed record ScreenerSortKey(string ColumnId, bool Ascending);
