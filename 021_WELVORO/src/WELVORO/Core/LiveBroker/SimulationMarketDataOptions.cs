/*
 * Validates simulation market-data settings and returns a normalized copy. Normalize passes the
 * mode through SimulationModeIds and the instruments through NormalizeInstruments. It requires a
 * UTC start time and allows replay folders only in Replay mode, where the data folder is
 * mandatory. NormalizeInstruments rejects null entries, empty lists and duplicate ids or symbol
 * names. Failures throw ArgumentException or InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;

namespace WELVORO.Core.LiveBroker;

public sealed class SimulationMarketDataOptions
{
    public required string Mode { get; init; }
    public required SimulationInstrumentContract[] Instruments { get; init; }
    public required int Seed { get; init; }
    public required DateTime StartTimeUtc { get; init; }
    public string? ReplayDataFolder { get; init; }
    public string? ReplayMarketFolder { get; init; }

    /// <summary>
    /// Builds a new instance; this one stays unchanged because every property is init-only.
    /// </summary>
    public SimulationMarketDataOptions Normalize()
    {
        string mode = SimulationModeIds.Normalize(Mode);
        SimulationInstrumentContract[] instruments = NormalizeInstruments(Instruments);

        // A Local or Unspecified Kind fails even when the clock value is otherwise valid.
        if (StartTimeUtc == default || StartTimeUtc.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException("StartTimeUtc must be an explicit UTC timestamp.", nameof(StartTimeUtc));
        }

        // This is an ordinal comparison after normalization, so SimulationModeIds.Normalize must
        // return exactly the Replay constant for this branch to match.
        if (string.Equals(mode, SimulationModeIds.Replay, StringComparison.Ordinal) &&
            string.IsNullOrWhiteSpace(ReplayDataFolder))
        {
            throw new ArgumentException("ReplayDataFolder is required for Replay mode.", nameof(ReplayDataFolder));
        }

        // Whitespace-only folders count as absent here. A lone ReplayMarketFolder also fails
        // outside Replay.
        if (!string.Equals(mode, SimulationModeIds.Replay, StringComparison.Ordinal) &&
            (!string.IsNullOrWhiteSpace(ReplayDataFolder) || !string.IsNullOrWhiteSpace(ReplayMarketFolder)))
        {
            throw new ArgumentException("ReplayDataFolder and ReplayMarketFolder are only valid for Replay mode.", nameof(ReplayDataFolder));
        }

        return new SimulationMarketDataOptions
        {
            Mode = mode,
            Instruments = instruments,
            Seed = Seed,
            StartTimeUtc = StartTimeUtc,
            ReplayDataFolder = string.IsNullOrWhiteSpace(ReplayDataFolder) ? null : ReplayDataFolder.Trim(),
            ReplayMarketFolder = string.IsNullOrWhiteSpace(ReplayMarketFolder) ? null : ReplayMarketFolder.Trim(),
        };
    }

    internal static SimulationInstrumentContract[] NormalizeInstruments(SimulationInstrumentContract[] instruments)
    {
        // A null array becomes empty and then fails the length check below. The first null entry
        // throws during ToArray.
        SimulationInstrumentContract[] normalized = (instruments ?? Array.Empty<SimulationInstrumentContract>())
            .Select(contract => (contract ?? throw new InvalidDataException("instruments.json must not contain null contracts.")).Normalize())
            .ToArray();

        if (normalized.Length == 0)
        {
            throw new InvalidDataException("instruments.json must include at least one instrument.");
        }

        // Compares normalized ids ordinally, so "A" and "a" pass unless contract normalization
        // makes them equal.
        if (normalized.Select(contract => contract.InstrumentId).Distinct(StringComparer.Ordinal).Count() != normalized.Length)
        {
            throw new InvalidDataException("instruments.json must not contain duplicate instrument_id values.");
        }

        if (normalized.Select(contract => contract.SymbolName).Distinct(StringComparer.Ordinal).Count() != normalized.Length)
        {
            throw new InvalidDataException("instruments.json must not contain duplicate symbol_name values.");
        }

        return normalized;
    }
}
