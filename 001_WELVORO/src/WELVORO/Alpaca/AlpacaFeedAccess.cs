namespace WELVORO.Alpaca;

/// <summary>Shared Alpaca market-data feed access probe result.</summary>
public sealed record AlpacaFeedAccess(
    string Feed,
    string Status,
    string Message,
    int? HttpStatus);
