using System;
using System.Collections.Generic;
using WELVORO.Api.Models;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

public sealed record RunDataPreparationRequest(
    string FeedId,
    string AccountId,
    IReadOnlyList<BacktestInstrumentRequest> Instruments,
    DateTime FromUtc,
    int WarmupBars,
    DateTime ToUtc,
    IReadOnlyCollection<string> Capabilities);
