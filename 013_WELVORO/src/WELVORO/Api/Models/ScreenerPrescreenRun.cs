/*
 * Positional record holding one prescreen run: identifiers, symbol counts, timestamps, broker
 * settings, completion state, result rows and fingerprints.
 */
using WELVORO.Screener.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace WELVORO.Api.Models;

/// <summary>
/// Generated record equality compares the list and dictionary members by reference, so copies with
/// equal contents are unequal.
/// </summary>
public sealed record ScreenerPrescreenRun(
    string RunId,
    string SessionId,
    string UserId,
    string ProfileId,
    string QuerySnapshotId,
    int InterestedSymbolCount,
    int QuerySymbolCount,
    DateTime RequestedUtc,
    DateTime? CompletedUtc,
    string BrokerPrefilterRelation,
    bool IsComplete,
    List<string> CoreSymbols,
    List<ScreenerPrescreenRowResult> Results,
    int BrokerThreshold,
    List<string> BrokerSymbols,
    int SchemaVersion,
    Dictionary<string, string> PrescreenFingerprints,
    string PrescreenFingerprint,
    int PrescreenRowCount);
