namespace WELVORO.Api.Services.Screener;

/// <summary>
/// Where a column's values are charted: PanelIndex 1 is the secondary panel and null the main one;
/// HasFixedRange marks a bounded oscillator with its Min and Max; IsDual a main-panel column that
/// also gets a secondary panel.
/// </summary>
public sealed record ColumnSpec(int? PanelIndex, bool HasFixedRange, double? Min, double? Max, bool IsDual);
