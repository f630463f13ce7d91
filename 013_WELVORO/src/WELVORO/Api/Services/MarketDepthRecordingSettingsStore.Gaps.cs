using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>The settings are kept in <c>&lt;data folder&gt;/market-depth-recording/settings.json</c>.</summary>
public sealed partial class MarketDepthRecordingSettingsStore
{
    public const int MaxLevels = 50;

    public MarketDepthRecordingSettingsStore(WelvoroConfiguration configuration, ILogger<MarketDepthRecordingSettingsStore> logger)
    {
        _configuration = configuration;
        _logger = logger;
        _filePath = Path.Combine(configuration.DataFolder!, FolderName, FileName);
    }

    public string FilePath => _filePath;

    /// <summary>
    /// Levels from 1 to <see cref="MaxLevels"/>, a retention of at least one day or none, at most
    /// <see cref="MaxSymbols"/> symbols, upper-cased, each of a known venue where one is named; a
    /// symbol named twice for one venue is kept once.
    /// </summary>
    internal static MarketDepthRecordingConfigDto Normalize(MarketDepthRecordingConfigDto config)
    {
        if (config.Levels is < 1 or > MaxLevels)
            throw new MarketDepthRecordingValidationException($"Levels must be between 1 and {MaxLevels}.");
        if (config.RetentionDays is < 1)
            throw new MarketDepthRecordingValidationException("RetentionDays must be at least one day.");
        var symbols = new List<MarketDepthRecordingSymbolDto>();
        foreach (var entry in config.Symbols ?? [])
        {
            var symbol = entry.Symbol?.Trim().ToUpperInvariant() ?? string.Empty;
            if (!SymbolRegex.IsMatch(symbol))
                throw new MarketDepthRecordingValidationException($"Symbol '{entry.Symbol}' is not valid.");
            var provider = string.Empty;
            if (!string.IsNullOrWhiteSpace(entry.Provider) && !TradingVenueIds.TryNormalize(entry.Provider.Trim(), out provider))
                throw new MarketDepthRecordingValidationException($"Provider '{entry.Provider}' of {symbol} is not known.");
            if (!symbols.Any(s => s.Provider == provider && s.Symbol == symbol))
                symbols.Add(entry with { Provider = provider, Symbol = symbol });
        }

        if (symbols.Count > MaxSymbols)
            throw new MarketDepthRecordingValidationException($"At most {MaxSymbols} symbols can be recorded.");
        return config with { Symbols = symbols };
    }
}
