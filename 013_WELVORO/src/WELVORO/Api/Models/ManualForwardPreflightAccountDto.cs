namespace WELVORO.Api.Models;

/// <summary>The account a manual-forward preflight check would trade on.</summary>
public sealed record ManualForwardPreflightAccountDto;
