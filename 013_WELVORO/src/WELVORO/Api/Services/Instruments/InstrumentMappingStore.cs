using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using WELVORO.Api.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services.Instruments;

/// <summary>
/// Broker instrument mapping store, one JSON document per mapping. Listing a folder that
/// does not exist yields an empty array rather than an error.
/// </summary>
public sealed class InstrumentMappingStore
{
    private const string JsonExtension = ".json";
    private readonly string _root;
    private readonly ILogger<InstrumentMappingStore>? _log;
    private readonly JsonSerializerOptions _jsonOpts;

    public InstrumentMappingStore(string root, ILogger<InstrumentMappingStore>? log = null)
    {
        _root = root;
        _log = log;
        _jsonOpts = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
    }

    /// <summary>Writes the mapping of one instrument at one broker, replacing the one stored before.</summary>
    public void Save(BrokerInstrumentMappingDto mapping)
    {
        var name = string.Join("_", mapping.Market, mapping.Symbol, mapping.BrokerId);
        var safe = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim('.', ' ');
        if (safe.Length == 0)
            throw new ArgumentException($"Mapping '{name}' cannot be stored under a file name.", nameof(mapping));
        Directory.CreateDirectory(_root);
        File.WriteAllText(Path.Combine(_root, safe + JsonExtension), JsonSerializer.Serialize(mapping, _jsonOpts));
    }

    /// <summary>Returns every persisted mapping in the folder. Malformed files
    /// are skipped with a warning, so one bad file never hides the rest of the list.</summary>
    public IReadOnlyList<BrokerInstrumentMappingDto> List()
    {
        if (!Directory.Exists(_root))
        {
            return Array.Empty<BrokerInstrumentMappingDto>();
        }

        var result = new List<BrokerInstrumentMappingDto>();
        foreach (var file in Directory.EnumerateFiles(_root, "*.json"))
        {
            try
            {
                var dto = JsonSerializer.Deserialize<BrokerInstrumentMappingDto>(File.ReadAllText(file), _jsonOpts);
                // Documents that parse but lack Symbol or Market are dropped without a warning,
                // unlike files that fail to read or parse.
                if (dto != null && !string.IsNullOrWhiteSpace(dto.Symbol) && !string.IsNullOrWhiteSpace(dto.Market))
                {
                    result.Add(dto);
                }
            }
            catch (Exception ex)
            {
                // The logger is optional; without one, the unreadable file is skipped silently.
                _log?.LogWarning(ex, "Failed to read symbol mapping file {File}", file);
            }
        }
        return result;
    }
}
