namespace Equality;

/// <summary>A plain error body: { "error": message }.</summary>
public sealed record ErrorResponse2<TError>(TError Error);
