namespace WELVORO.Api.Models;

/// <summary>
/// Immutable public provenance fields attributed to a verified historical bid/ask stream.
/// This type deliberately exposes no staged asset path, source path, fingerprint input,
/// sidecar content, schema content, or workspace metadata.
/// </summary>
public sealed record BacktestHistoricalQuoteExecutionProvenance(
    string Mode,
    string Kind,
    string DataKind,
    string? ContractVersion,
    string Side,
    string SourceLabel,
    string Sha256,
    string ExecutionScheduleKind,
    bool SidecarMetadataPresent,
    string VerificationStatus,
    DateTime? FirstTimestampUtc,
    DateTime? LastTimestampUtc,
    decimal MaximumAllowedQuoteAgeMinutes,
    decimal? ObservedMaximumQuoteAgeMinutes,
    string TimestampSemantics,
    string TerminalRebasingPolicy);
