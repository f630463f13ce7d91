/*
 * Positional record summarizing a screener session by status, creation time, symbol counts and
 * refresh mode.
 */
using WELVORO.Screener.Models;
using System;
using System.Collections.Concurrent;

namespace WELVORO.Api.Models;

public sealed record ScreenerSessionSummary(
    string SessionId,
    string Status,
    DateTime CreatedUtc,
    int CoreSymbolCount,
    int InterestedSymbolCount,
    ScreenerRefreshMode RefreshMode);
