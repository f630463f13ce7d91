namespace WELVORO.Api.Services.AccountFigures;

/// <summary>A position held now, in native units, signed negative when short.</summary>
public sealed record AccountFillPosition(long SymbolId, string Symbol, decimal SignedQuantity, decimal? CurrentPrice);
