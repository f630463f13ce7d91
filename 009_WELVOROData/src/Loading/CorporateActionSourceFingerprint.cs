/*
 * Immutable record pairing a corporate action source label with a SHA-256 string; equality
 * compares both values.
 */
namespace WELVORO.Data.Loading;

public sealed record CorporateActionSourceFingerprint(
    string SourceLabel,
    string Sha256);
