/*
 * Declares immutable value-equality records for keying, bounding and receipting market-data
 * coverage; none of them validates or orders its dates.
 */
using System;

namespace WELVORO.Data.Loading;

/// <summary>
/// SessionPolicy is "all" when omitted, and two identities are equal only if all seven strings
/// match.
/// </summary>
public sealed record MarketDataCoverageIdentity(
    string Provider,
    string Account,
    string DataBasis,
    string Instrument,
    string DataKind,
    string Resolution,
    string SessionPolicy = "all");

public sealed record MarketDataCoverageRange(DateTime FromUtc, DateTime ToUtc);

public sealed record MarketDataCoverageReceipt(
    DateTime FromUtc,
    DateTime ToUtc,
    long ObservationCount,
    DateTime ConfirmedAtUtc,
    DateTime RecheckAfterUtc);
