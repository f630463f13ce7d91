/*
 * Positional record giving a compact view of a prescreen run, without its symbol lists, results or
 * fingerprints.
 */
using WELVORO.Screener.Models;
using System;
using System.Collections.Concurrent;

namespace WELVORO.Api.Models;

public sealed record ScreenerPrescreenRunSummary(
    string RunId,
    string SessionId,
    DateTime RequestedUtc,
    DateTime? CompletedUtc,
    int InterestedSymbolCount,
    int QuerySymbolCount,
    int BrokerThreshold,
    string Status,
    bool IsComplete);
