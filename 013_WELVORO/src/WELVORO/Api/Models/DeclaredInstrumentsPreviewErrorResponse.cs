namespace WELVORO.Api.Models;

/// <summary>
/// A payload PlatformContractJsonContext lists; no file of the first commit names its members.
/// </summary>
public sealed record DeclaredInstrumentsPreviewErrorResponse;
