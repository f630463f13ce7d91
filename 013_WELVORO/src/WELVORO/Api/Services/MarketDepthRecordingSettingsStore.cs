/*
 * Loads Market Depth recording settings, using a persisted JSON file if it is present and
 * otherwise building them from application configuration, and reports which source was used. Both
 * paths go through Normalize, and its validation failures are caught. A bad persisted file falls
 * back to configuration, and bad configuration falls back to a disabled setting with 10 levels.
 * The constants and regexes hold the file location, the symbol limit and the patterns for time
 * zone ids and symbols.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WELVORO.Api.Services;

public sealed partial class MarketDepthRecordingSettingsStore
{
    public const string FolderName = "market-depth-recording";
    public const string FileName = "settings.json";
    public const int MaxSymbols = 50;

    /// <summary>
    /// Time zone ids may have 1 to 128 ASCII letters, digits, dots, underscores, plus signs or
    /// hyphens. Symbols may have 1 to 32 uppercase letters, digits, dots, underscores or hyphens,
    /// so a lowercase symbol does not match.
    /// </summary>
    private static readonly Regex TimeZoneRegex = new("^[A-Za-z0-9._+-]{1,128}$", RegexOptions.Compiled);
    private static readonly Regex SymbolRegex = new("^[A-Z0-9._-]{1,32}$", RegexOptions.Compiled);

    private readonly WelvoroConfiguration _configuration;
    private readonly ILogger<MarketDepthRecordingSettingsStore> _logger;
    private readonly string _filePath;

    public (MarketDepthRecordingConfigDto Config, string Source) Load()
    {
        if (File.Exists(FilePath))
        {
            try
            {
                // If the file deserializes to null, for example the JSON literal null, the return
                // is skipped and the method falls through to configuration without logging a
                // warning.
                var persisted = JsonSerializer.Deserialize(
                    File.ReadAllText(FilePath),
                    WelvoroJsonSerializerContext.Default.MarketDepthRecordingConfigDto);

                if (persisted is not null)
                {
                    return (Normalize(persisted), "persisted");
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or MarketDepthRecordingValidationException)
            {
                // Only these exception types lead to the fallback. Any other error from reading,
                // deserializing or Normalize reaches the caller.
                _logger.LogWarning(ex, "Falling back to configured Market Depth recording settings because persisted settings could not be loaded from {Path}", FilePath);
            }
        }

        // A missing configuration section and a missing symbol list both become empty defaults, so
        // this path does not fail on null.
        var configured = _configuration.MarketDepthRecording ?? new MarketDepthRecordingConfiguration();
        var config = new MarketDepthRecordingConfigDto
        {
            Enabled = configured.Enabled,
            Levels = configured.Levels,
            RetentionDays = configured.RetentionDays,
            Symbols = (configured.Symbols ?? [])
                .Select(symbol => new MarketDepthRecordingSymbolDto
                {
                    Symbol = symbol.Symbol,
                    Enabled = symbol.Enabled
                })
                .ToList()
        };

        try
        {
            return (Normalize(config), "configuration");
        }
        catch (MarketDepthRecordingValidationException ex)
        {
            _logger.LogWarning("Ignoring invalid configured Market Depth recording settings: {Message}", ex.Message);
            // The source is still reported as configuration even though none of the configured
            // values are used.
            return (new MarketDepthRecordingConfigDto { Enabled = false, Levels = 10 }, "configuration");
        }
    }
}
