namespace WELVORO.Api.Models;

/// <summary>
/// A currency conversion applied to holdings before a factor-risk analysis: the pair from the
/// evaluation currency to the holding currency, and the forex series that quotes it (inverted when
/// the source quotes the reverse pair).
/// </summary>
public sealed record FactorRiskCurrencyConversion
{
    public string FromCurrency { get; init; } = "";

    public string ToCurrency { get; init; } = "";

    public FactorRiskProxyDefinition Source { get; init; } = null!;

    public bool Invert { get; init; }
}
