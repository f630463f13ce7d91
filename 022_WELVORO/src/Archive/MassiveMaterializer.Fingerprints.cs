/*
 * Declares two immutable records: one ties a symbol and UTC window to a security identity and a
 * SHA-256 hash of the probe response, the other bundles proofs, trade repairs, counters and
 * per-key selection windows.
 */
using WELVORO.Data.Loading;
using WELVORO.Massive;

namespace Archive;

internal sealed record ProbeRecord(
    string Symbol,
    DateTime FromUtc,
    DateTime ToUtc,
    string SecurityIdentity,
    string ProbeResponseSha256);

/// <summary>
/// The counts default to zero and the optional collections default to null rather than empty, so
/// readers must check for null before use.
/// </summary>
internal sealed record ReconciliationReport(
    Dictionary<string, string> Proofs,
    IReadOnlyList<ProbeRecord> TradeRepairs,
    int Probes = 0,
    int Reused = 0,
    IReadOnlyList<object>? Unavailable = null,
    Dictionary<string, List<MassiveQuoteArchive.SelectionWindow>>? CertifiedQuotes = null,
    Dictionary<string, List<CompactTradeArchive.SelectionWindow>>? WithheldTrades = null,
    Dictionary<string, List<CompactTradeArchive.SelectionWindow>>? VerifiedEmptyTrades = null);
