/*
 * Immutable records for backtest market-depth data: one places a replay in an events file by row
 * offset with optional time bounds, the other fingerprints the depth data.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Api.Models;

public sealed record BacktestMarketDepthReplayDto(
    string InstrumentExternalId,
    string EventsFile,
    long RowOffset,
    DateTime? From = null,
    DateTime? To = null,
    List<string>? InstrumentSourceRequestIds = null);

/// <summary>
/// BacktestRunManifest keeps a list of these as MarketDepthArtifacts; First and Last default to
/// null when not passed.
/// </summary>
public sealed record BacktestMarketDepthFingerprint(
    string InstrumentExternalId,
    string ProviderMarketDepthProfileJson,
    string ProviderMarketDepthProfileSha256,
    int DecimalQuantityResolution,
    long SourceIslandId,
    int SourceIslandSequenceCount,
    int EventCount,
    double SizeOverflowScale,
    DateTime? First = null,
    DateTime? Last = null);
