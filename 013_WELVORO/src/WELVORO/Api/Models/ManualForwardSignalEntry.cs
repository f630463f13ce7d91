namespace WELVORO.Api.Models;

/// <summary>A signal a strategy raised during a manual-forward session.</summary>
public sealed record ManualForwardSignalEntry;
