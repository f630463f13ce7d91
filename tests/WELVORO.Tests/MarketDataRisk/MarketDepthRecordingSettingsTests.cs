/*
 * Builds market depth recording stores over a temporary data folder to check which settings stand.
 * A valid persisted file wins over the configuration, an invalid file falls back to the
 * configuration, and an invalid configuration turns recording off. Load returns the settings with
 * the name of their source.
 */
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using Xunit;

namespace WELVORO.Tests.MarketDataRisk;

/// <summary>
/// Which Market Depth recording settings stand: a readable persisted file over the configuration,
/// the configuration when the file is missing or invalid, and recording off when both are invalid.
/// </summary>
public sealed class MarketDepthRecordingSettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("depth-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The two configured symbols differ only in spacing and case, so once normalized they collapse
    /// to one "ESH5".
    /// </summary>
    private MarketDepthRecordingSettingsStore Store(int levels) => new(new WelvoroConfiguration
    {
        DataFolder = _folder,
        MarketDepthRecording = new MarketDepthRecordingConfiguration
        {
            Enabled = true,
            Levels = levels,
            Symbols = [new MarketDepthRecordingSymbolConfiguration { Symbol = " esh5 " }, new MarketDepthRecordingSymbolConfiguration { Symbol = "ESH5" }],
        },
    }, NullLogger<MarketDepthRecordingSettingsStore>.Instance);

    /// <summary>
    /// Writes the JSON where the store looks for its persisted file: FolderName, then FileName,
    /// under the data folder.
    /// </summary>
    private void Persist(string json)
    {
        Directory.CreateDirectory(Path.Combine(_folder, MarketDepthRecordingSettingsStore.FolderName));
        File.WriteAllText(Path.Combine(_folder, MarketDepthRecordingSettingsStore.FolderName, MarketDepthRecordingSettingsStore.FileName), json);
    }

    [Fact]
    public void The_configuration_stands_until_a_valid_file_is_persisted()
    {
        var (config, source) = Store(20).Load();
        Assert.Equal("configuration", source);
        Assert.Equal(20, config.Levels);
        Assert.Equal("ESH5", Assert.Single(config.Symbols).Symbol);

        // A persisted level count of 99 is rejected, so the configuration still stands.
        Persist("""{"enabled":true,"levels":99,"symbols":[]}""");
        Assert.Equal("configuration", Store(20).Load().Source);

        Persist("""{"enabled":true,"levels":5,"retentionDays":3,"symbols":[{"provider":"Rithmic","symbol":"nqm5","enabled":true}]}""");
        (config, source) = Store(20).Load();
        Assert.Equal("persisted", source);
        // On load the provider is lower-cased and the symbol upper-cased.
        Assert.Equal(("rithmic", "NQM5"), (config.Symbols[0].Provider, config.Symbols[0].Symbol));
    }

    [Fact]
    public void Invalid_configuration_turns_recording_off()
    {
        // Zero levels is invalid. Recording is switched off and the level count becomes 10.
        var (config, source) = Store(0).Load();
        Assert.Equal("configuration", source);
        Assert.False(config.Enabled);
        Assert.Equal(10, config.Levels);
    }
}
