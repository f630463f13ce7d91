namespace WELVORO.Api.Models;

/// <summary>A plain error body: { "error": message }.</summary>
public sealed record PlainErrorResponse<TError>(TError Error);
