using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;
using WELVORO.Core.Futures;

namespace WELVORO.Api.Services;

/// <summary>
/// Keeps the futures roll settings in <c>&lt;data folder&gt;/futures-roll-settings.json</c> and applies
/// them to the running configuration's futures-roll section.
/// </summary>
public sealed class FuturesRollSettingsStore(WelvoroConfiguration configuration)
{
    /// <summary>The execution-time value that leaves the roll to the contract window.</summary>
    public const string UseContractWindow = "USE_CONTRACT_WINDOW";

    private static readonly string[] AutoRollDefaults = ["auto_on", "auto_off"];
    private readonly SemaphoreSlim _gate = new(1, 1);

    private string FilePath => Path.Combine(configuration.DataFolder!, "futures-roll-settings.json");

    /// <summary>
    /// The default must be "auto_on" or "auto_off"; each execution time needs a symbol and a
    /// "HH:mm[:ss[.fff]]" time or <see cref="UseContractWindow"/>. Returns what is stored.
    /// </summary>
    public async Task<FuturesRollSettingsDto> SaveAsync(FuturesRollSettingsDto settings, CancellationToken cancellationToken)
    {
        var autoRollDefault = settings.AutoRollDefault?.Trim().ToLowerInvariant();
        if (!AutoRollDefaults.Contains(autoRollDefault))
            throw new FuturesRollSettingsValidationException("AutoRollDefault must be auto_on or auto_off.");
        var times = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (symbol, time) in settings.AutoRollExecutionTimes ?? [])
        {
            if (string.IsNullOrWhiteSpace(symbol))
                throw new FuturesRollSettingsValidationException("Each auto-roll execution time needs a symbol.");
            var value = time?.Trim() ?? string.Empty;
            if (!string.Equals(value, UseContractWindow, StringComparison.OrdinalIgnoreCase) && FuturesAutoRollSettings.TryParseExecutionTime(value) is null)
                throw new FuturesRollSettingsValidationException($"Auto-roll execution time '{time}' of {symbol.Trim()} is not HH:mm.");
            times[symbol.Trim().ToUpperInvariant()] = value.ToUpperInvariant() == UseContractWindow ? UseContractWindow : value;
        }

        var stored = new FuturesRollSettingsDto { AutoRollDefault = autoRollDefault!, AutoRollExecutionTimes = times };
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(configuration.DataFolder!);
            var temporaryPath = FilePath + ".tmp";
            await File.WriteAllTextAsync(temporaryPath, WelvoroJsonSerializer.Serialize(stored), cancellationToken).ConfigureAwait(false);
            File.Move(temporaryPath, FilePath, true);
            configuration.FuturesRoll = new FuturesRollConfiguration { AutoRollDefault = stored.AutoRollDefault, AutoRollExecutionTimes = new(times, StringComparer.OrdinalIgnoreCase) };
        }
        finally
        {
            _gate.Release();
        }

        return stored;
    }
}
