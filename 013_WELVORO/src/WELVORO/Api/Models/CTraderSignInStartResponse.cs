namespace WELVORO.Api.Models;

/// <summary>A started cTrader sign-in: its state key and the address the browser opens.</summary>
public sealed record CTraderSignInStartResponse(string State, string AuthorizationUrl, CTraderSignInTargetResponse Target);
