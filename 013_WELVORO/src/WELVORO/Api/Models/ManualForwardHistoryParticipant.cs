namespace WELVORO.Api.Models;

/// <summary>A strategy or screener that took part in a recorded manual-forward session.</summary>
public sealed record ManualForwardHistoryParticipant;
