namespace WELVORO.Api.Models;

/// <summary>
/// A payload PlatformContractJsonContext lists; it has no members.
/// </summary>
public sealed record DeclaredInstrumentsPreviewErrorResponse;
