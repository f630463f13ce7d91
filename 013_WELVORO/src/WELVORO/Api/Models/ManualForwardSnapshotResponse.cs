/*
 * Bundles session status, bars, signals, account state and screener snapshots into one response,
 * where Session and Account may be null but the three lists default to empty.
 */
using System.Collections.Generic;

namespace WELVORO.Api.Models
{
    public sealed record ManualForwardSnapshotResponse
    {
        public ManualForwardSessionStatusResponse? Session { get; init; }
        public List<ManualForwardBarDto> Bars { get; init; } = [];
        public List<ManualForwardSignalDto> Signals { get; init; } = [];
        public ManualForwardAccountSnapshot? Account { get; init; }
        public List<ManualForwardScreenerSnapshot> Screeners { get; init; } = [];
    }
}
