namespace WELVORO.Api.Models;

/// <summary>What the user decided about a signal during a manual-forward session.</summary>
public sealed record ManualForwardSignalDecisionDto;
