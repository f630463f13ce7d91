/*
 * Two immutable records carry screener data keyed by RowId: one holds a row's identity, grouping
 * and status flags, the other a sparkline's points for one column.
 */
#nullable disable
using System.Collections.Generic;

namespace WELVORO.Screener.Models
{
    /// <summary>
    /// タイマー同期で供給される行。<c>rowId</c> は供給元が振る不透明ID (SCR-021.1)。
    /// </summary>
    public sealed record ScreenerRowRuntime
    {
        /// <summary>
        /// Every required property must be set in the object initializer, or construction does not
        /// compile.
        /// </summary>
        public required string RowId { get; init; }
        public required string Symbol { get; init; }
        public required string Market { get; init; }
        public required string Timeframe { get; init; }
        public required ScreenerRowKind Kind { get; init; }
        public string GroupId { get; init; }
        public string Title { get; init; }
        public bool Collapsed { get; init; }
        public bool WarmingUp { get; init; }
        public bool Stale { get; init; }
        public bool Passed { get; init; }
        public int? LinkColorId { get; init; }
    }

    /// <summary>
    /// スパークラインの状態。<c>null</c> は未評価を示す (SCR-028.1)。
    /// </summary>
    public sealed record ScreenerSparklineSnapshot
    {
        public required string RowId { get; init; }
        public required string ColumnId { get; init; }
        /// <summary>
        /// Defaults to an empty list, so omitting Points differs from passing null; init fixes the
        /// reference, not the list's contents.
        /// </summary>
        public List<double> Points { get; init; } = new List<double>();
    }
}
