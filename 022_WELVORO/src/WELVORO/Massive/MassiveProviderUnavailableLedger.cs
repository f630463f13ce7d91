/*
 * Holds intervals when the provider was unavailable for a symbol and dataset, tied to a cohort
 * hash and stored under a fixed file name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVORO.Massive;

public sealed record MassiveProviderUnavailableInterval(
    string Symbol,
    string Dataset,
    DateTime FromUtc,
    DateTime? ToUtc,
    string Reason,
    string Evidence);

public sealed class MassiveProviderUnavailableLedger
{
    public const string FileName =
        "provider-unavailable.json";

    public int Version { get; set; } = 1;
    public string CohortSha256 { get; set; } = "";
    /// <summary>
    /// Starts as an empty array, so a new ledger has no intervals.
    /// </summary>
    public MassiveProviderUnavailableInterval[] Intervals
    { get; set; } = [];
}
