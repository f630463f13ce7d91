/*
 * Response record carrying manual forward signals for one exchange key over a Unix-seconds window.
 */
using WELVORO.Core.Models;

namespace WELVORO.Api.Models;

public sealed record ManualForwardSignalsResponse(
    string ExchangeKey,
    long StartUnixSeconds,
    long EndUnixSeconds,
    int Count,
    bool Limited,
    bool Complete,
    long ScanTimeBudgetMs,
    IReadOnlyList<ManualForwardSignalEntry> Signals);
