/*
 * Holds a screener view's column layout, filter, scroll position and selection as one immutable
 * record, so a changed view is made as a with-copy.
 */
using System.Collections.Generic;

namespace WELVORO.Api.Models
{
    public sealed record ScreenerPresentationState(
        double ColumnWidth,
        string FilterMode,
        bool AutoExtend,
        bool ShowHyperGrowth,
        double ScrollTop,
        List<string> SelectedColumns,
        string SearchText)
    {
        /// <summary>
        /// When unset, these start at 160, 320 and "1d", and a with-copy keeps whatever values its
        /// source held.
        /// </summary>
        public double SymbolColumnWidth { get; init; } = 160;
        public double PreviewWidth { get; init; } = 320;
        public string HoverChartTimeframe { get; init; } = "1d";
        public List<string>? CollapsedGroups { get; init; }
        public string? SelectedRowId { get; init; }
    }
}
