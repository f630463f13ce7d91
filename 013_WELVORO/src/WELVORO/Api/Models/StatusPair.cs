namespace WELVORO.Api.Models;

/// <summary>An error answer together with the status that caused it.</summary>
public sealed record StatusPair<TError, TStatus>(TError Error, TStatus Status);
