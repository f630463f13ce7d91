using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>A fill-style table the store refuses, with every entry it could not read.</summary>
public sealed class FillStyleDefaultsValidationException(IReadOnlyList<string> errors)
    : Exception(string.Join(Environment.NewLine, errors))
{
    public IReadOnlyList<string> Errors { get; } = errors;
}

/// <summary>
/// The backtest fill-style defaults saved under the data folder (backtest/fill-styles.json): read
/// once and cached, written whole after validation against the asset classes and fill styles.
/// </summary>
public sealed partial class BacktestFillStyleSettingsStore
{
    private readonly object _gate = new();

    public BacktestFillStyleSettingsStore(WelvoroConfiguration configuration, ILogger<BacktestFillStyleSettingsStore> logger)
    {
        _logger = logger;
        _settingsPath = Path.Combine(configuration.DataFolder ?? AppContext.BaseDirectory, FolderName, FileName);
    }

    public string FilePath => _settingsPath;

    /// <summary>A copy of the saved table, every asset class present (the built-in default where none was saved).</summary>
    public Dictionary<string, string> GetDefaults()
    {
        lock (_gate)
            return new Dictionary<string, string>(_cachedDefaults ??= ReadCore());
    }

    public BacktestFillStyleSettingsDto Get() => new() { Defaults = GetDefaults() };

    /// <summary>Validates and saves the table; the saved, normalized table comes back.</summary>
    public async Task<BacktestFillStyleSettingsDto> SaveAsync(BacktestFillStyleSettingsDto settings, CancellationToken cancellationToken)
    {
        var errors = new List<string>();
        var normalized = FillStyleDefaults.Normalize(settings.Defaults ?? new Dictionary<string, string>(), errors);
        if (errors.Count > 0)
            throw new FillStyleDefaultsValidationException(errors);

        var saved = new BacktestFillStyleSettingsDto { Defaults = normalized };
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temporary = FilePath + ".tmp";
        await File.WriteAllBytesAsync(temporary, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(saved, WelvoroJsonSerializerContext.Default.BacktestFillStyleSettingsDto), cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            File.Move(temporary, FilePath, overwrite: true);
            _cachedDefaults = normalized;
        }

        return new BacktestFillStyleSettingsDto { Defaults = new Dictionary<string, string>(normalized) };
    }
}

/// <summary>The saved fill-style table a request without its own is given.</summary>
internal static class FillStyleDefaultsCopy
{
    /// <summary>
    /// Null when the request names its own table or has no execution accounts to trade with;
    /// otherwise a copy of the saved table.
    /// </summary>
    public static Dictionary<string, string>? For(
        Dictionary<string, string>? requested,
        IReadOnlyCollection<BacktestExecutionAccountRequest>? accounts,
        BacktestFillStyleSettingsStore? store)
    {
        if (requested is not null || store is null || accounts is not { Count: > 0 })
            return null;
        return store.GetDefaults();
    }
}

public sealed partial class BacktestFillStyleSettingsStore
{
    public const string FolderName = "backtest";
    public const string FileName = "fill-styles.json";

    private readonly ILogger<BacktestFillStyleSettingsStore> _logger;
    private Dictionary<string, string>? _cachedDefaults;
    private readonly string _settingsPath;

    /// <summary>
    /// A missing file, or a JSON, IO or access error, yields a fresh copy of the built-in table, so
    /// callers never share the table itself. Other exceptions propagate. Unknown candle-type keys
    /// are logged, and the normalized result is still returned.
    /// </summary>
    private Dictionary<string, string> ReadCore()
    {
        var unknownTypes = new List<string>();
        if (!File.Exists(FilePath))
        {
            return new Dictionary<string, string>(FillStyleDefaults.BuiltInTable);
        }

        try
        {
            var json = File.ReadAllText(FilePath);
            var dto = System.Text.Json.JsonSerializer.Deserialize(
                json,
                WelvoroJsonSerializerContext.Default.BacktestFillStyleSettingsDto);
            var normalized = FillStyleDefaults.Normalize(dto?.Defaults, unknownTypes);
            if (unknownTypes.Count > 0)
            {
                _logger.LogError(
                    "Stored backtest fill-style defaults at {Path} contained unrecognized candle-type key(s): {Types}. These keys were ignored. The file may have been edited manually or written by a mismatched build.",
                    FilePath,
                    string.Join(", ", unknownTypes));
            }

            return normalized;
        }
        catch (Exception ex) when (
            ex is System.Text.Json.JsonException
            || ex is IOException
            || ex is UnauthorizedAccessException)
        {
            _logger.LogError(
                ex,
                "Failed to read backtest fill-style defaults from {Path}. Falling back to built-in defaults.",
                FilePath);
            return new Dictionary<string, string>(FillStyleDefaults.BuiltInTable);
        }
    }

}
