/*
 * Holds one UTC-named start and end pair for a crypto history request.
 */
using System;

namespace WELVORO.Data.Loading;

public sealed record CryptoHistoryRange(DateTime FromUtc, DateTime ToUtc);
