namespace Archive;

/// <summary>
/// The key a provider-unavailable ledger file is stored under: serialized to JSON and hashed
/// into the file name, so equal keys find the same file.
/// </summary>
internal sealed record LedgerCacheKey<TVersion, TProvider, TKind, TSymbol, TCategory, TTimestamp, TLedgerSha256, TComplete, TAttributes>(
    TVersion Version,
    TProvider Provider,
    TKind Kind,
    TSymbol Symbol,
    TCategory Category,
    TTimestamp Timestamp,
    TLedgerSha256 LedgerSha256,
    TComplete Complete,
    TAttributes Attributes);
