using System.Collections.Generic;

namespace WELVORO.Data.Loading;

/// <summary>
/// Result of an AmmbStream gap-detection pass.
/// </summary>
public sealed record AmmbGapScan(
    bool Complete,
    int Count,
    IReadOnlyList<AmmbRecordGap> Largest);
