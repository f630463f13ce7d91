/*
 * Groups one screener's column specs, rows, cell values, sparklines and warning texts into an
 * immutable record whose lists default to empty, so callers can enumerate them without null
 * checks.
 */
using System.Collections.Generic;
using WELVORO.Screener.Models;

namespace WELVORO.Api.Models
{
    public sealed record ManualForwardScreenerSnapshot
    {
        public string ScreenerId { get; init; } = "";
        public List<ScreenerColumnSpec> Columns { get; init; } = [];
        public List<ScreenerRowRuntime> Rows { get; init; } = [];
        public List<ScreenerCellValue> Cells { get; init; } = [];
        public List<ScreenerSparklineSnapshot> Sparklines { get; init; } = [];
        public List<string> Warnings { get; init; } = [];
    }
}
