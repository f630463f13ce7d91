/*
 * Pairs a fetched minute merge outcome with an optional UTC archive end time.
 */
using System;
using WELVORO.CTrader.Services;

namespace App.Trading;

internal sealed record MergeOutcomeRecord(
    FetchedMinuteMerge Outcome,
    DateTime? ArchiveEndUtc);
