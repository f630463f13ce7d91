using System.Text.Json.Serialization;

namespace WELVORO.Core.Models;

/// <summary>Mathematical scenario transformation recorded at snapshot time.
/// Translating strategy state into this record keeps the replay engine
/// agnostic to the strategy that produced it.</summary>
/// <remarks>
/// <para>
/// The scenario is an affine score transformation:
/// <code>Score(E) = Score(E) * SpreadMultiplier + AdditionalSpreadPrice</code>
/// </para>
///
/// <para>
/// Default (identity) scenario = <c>SpreadMultiplier 1</c>,
/// <c>AdditionalSpreadPrice 0</c>.
/// </para>
/// </remarks>
[System.Text.Json.Serialization.JsonUnmappedMemberHandlingAttribute(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record RecordedQuoteScenario
{
    /// <summary>Bundle schema version; must be <c>1</c>.</summary>
    [JsonRequired]
    public int SchemaVersion { get; init; }

    /// <summary>Profile-width scalar; must be at least <c>1</c>.
    /// <c>1</c> is the identity. Applies uniformly across bids and asks.</summary>
    [JsonRequired]
    public decimal SpreadMultiplier { get; init; }

    /// <summary>Additive addend in market quote-currency units applied
    /// AFTER the multiplier; must be non-negative.</summary>
    [JsonRequired]
    public decimal AdditionalSpreadPrice { get; init; }

    /// <summary>True iff this scenario is functionally the identity
    /// transformation.</summary>
    [JsonIgnore]
    public bool IsNeutral => SpreadMultiplier == 1m && AdditionalSpreadPrice == 0m;

    /// <summary>Throws if the scenario is internally inconsistent:
    /// unsupported schema version, multiplier below 1, or negative
    /// additional spread price.</summary>
    public void Validate()
    {
        // One check covers all three rules, so the message does not say which one failed. The
        // neutral scenario is the smallest valid one. For example, multiplier 1.5 and addend 0.02
        // turn a score of 0.10 into 0.17.
        if (SchemaVersion != 1 || SpreadMultiplier < 1m || AdditionalSpreadPrice < 0m)
            throw new ArgumentException(
                "RecordedQuoteScenario is invalid: unsupported schema version, multiplier below 1, or negative additional spread price.");
    }
}
