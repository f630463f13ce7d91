using System.Collections.Generic;

namespace WELVORO.Api.Models
{
    /// <summary>
    /// Equality compares SelectedColumns by list reference, not by its contents.
    /// </summary>
    public sealed record ScreenerPresentationState(
        double ColumnWidth,
        string FilterMode,
        bool AutoExtend,
        bool ShowHyperGrowth,
        double ScrollTop,
        List<string> SelectedColumns,
        string SearchText);
}
