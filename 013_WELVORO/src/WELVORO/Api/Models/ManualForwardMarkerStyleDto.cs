namespace WELVORO.Api.Models;

/// <summary>How a strategy's signals are marked on the manual-forward chart.</summary>
public sealed record ManualForwardMarkerStyleDto;
