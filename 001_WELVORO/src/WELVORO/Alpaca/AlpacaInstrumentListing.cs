/*
 * Holds one instrument listing as an immutable record that System.Text.Json can deserialize
 * through its public constructor, whose parameter names match the properties. Deserialization is
 * strict: eleven members must be present, and an unrecognized JSON member is rejected. Cusip is
 * the one optional value. Deconstruct returns the same twelve values in constructor order, so a
 * listing can be rebuilt or pattern-matched positionally.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Alpaca;

/// <summary>
/// Any JSON member with no matching property makes deserialization throw instead of being silently
/// ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AlpacaInstrumentListing
{
    public AlpacaInstrumentListing(
        string AssetId,
        string AssetClass,
        string Symbol,
        string Name,
        string Exchange,
        string Status,
        bool Tradable,
        bool Marginable,
        bool Shortable,
        bool EasyToBorrow,
        bool Fractionable,
        string? Cusip = null)
    {
        this.AssetId = AssetId;
        this.AssetClass = AssetClass;
        this.Symbol = Symbol;
        this.Name = Name;
        this.Exchange = Exchange;
        this.Status = Status;
        this.Tradable = Tradable;
        this.Marginable = Marginable;
        this.Shortable = Shortable;
        this.EasyToBorrow = EasyToBorrow;
        this.Fractionable = Fractionable;
        this.Cusip = Cusip;
    }

    [JsonRequired]
    public string AssetId { get; init; }

    [JsonRequired]
    public string AssetClass { get; init; }

    [JsonRequired]
    public string Symbol { get; init; }

    [JsonRequired]
    public string Name { get; init; }

    [JsonRequired]
    public string Exchange { get; init; }

    [JsonRequired]
    public string Status { get; init; }

    /// <summary>
    /// Required flags fail deserialization when absent rather than quietly defaulting to false.
    /// </summary>
    [JsonRequired]
    public bool Tradable { get; init; }

    [JsonRequired]
    public bool Marginable { get; init; }

    [JsonRequired]
    public bool Shortable { get; init; }

    [JsonRequired]
    public bool EasyToBorrow { get; init; }

    [JsonRequired]
    public bool Fractionable { get; init; }

    /// <summary>
    /// Cusip is the only member without JsonRequired, so JSON that omits it deserializes with Cusip
    /// left null.
    /// </summary>
    public string? Cusip { get; init; }

    public void Deconstruct(out string AssetId, out string AssetClass, out string Symbol, out string Name, out string Exchange, out string Status, out bool Tradable, out bool Marginable, out bool Shortable, out bool EasyToBorrow, out bool Fractionable, out string? Cusip)
    {
        AssetId = this.AssetId;
        AssetClass = this.AssetClass;
        Symbol = this.Symbol;
        Name = this.Name;
        Exchange = this.Exchange;
        Status = this.Status;
        Tradable = this.Tradable;
        Marginable = this.Marginable;
        Shortable = this.Shortable;
        EasyToBorrow = this.EasyToBorrow;
        Fractionable = this.Fractionable;
        Cusip = this.Cusip;
    }
}
