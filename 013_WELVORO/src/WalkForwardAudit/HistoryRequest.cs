using WELVORO.Core.Models;

namespace WalkForwardAudit;

internal sealed record HistoryRequest(
    string Id,
    string FeedId,
    string Path,
    string FileName,
    Symbol Symbol,
    Timeframe Resolution,
    bool Exists,
    string Format,
    bool IsContinuous,
    string ContractCode,
    bool IsAdjusted,
    string Error);
