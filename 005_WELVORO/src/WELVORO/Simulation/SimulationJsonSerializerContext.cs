using System.Text.Json.Serialization;

namespace WELVORO.Simulation;

/// <summary>Source-generated JSON metadata for the venue's persisted state snapshot.</summary>
[JsonSerializable(typeof(SimulationVenueStateSnapshot))]
internal sealed partial class SimulationJsonSerializerContext : JsonSerializerContext;
