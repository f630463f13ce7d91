using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using App.Text;

namespace WELVORO.Data.OrderFlow.Import;

/// <summary>
/// Counts the NinjaTrader exporter wrote during a run.
/// </summary>
public sealed record NinjaTraderExportValidation(long? LastTicks, long? TradedVolume)
{
    public static NinjaTraderExportValidation? Read(string path)
    {
        // A missing summary gives null, but malformed JSON still throws while parsing.
        if (!File.Exists(path)) return null;
        using var stream = File.OpenRead(path);
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;

        var lastTicks = LastTicksOf(root);
        var tradedVolume = CountOf(root, StringTable.Literal147());
        return new NinjaTraderExportValidation(lastTicks, tradedVolume);
    }

    private static long? LastTicksOf(JsonElement root)
    {
        // Any missing level in the three-deep path yields null rather than zero.
        if (!root.TryGetProperty(StringTable.Literal144(), out var section)) return null;
        if (!section.TryGetProperty(StringTable.Literal145(), out var counts)) return null;
        if (!counts.TryGetProperty(StringTable.Literal146(), out var lastTicks)) return null;

        // A fractional number or one outside the Int64 range gives null.
        return lastTicks.TryGetInt64(out var value) ? value : null;
    }

    private static long? CountOf(JsonElement root, string section)
    {
        if (!root.TryGetProperty(section, out var value)) return null;
        return value.TryGetInt64(out var count) ? count : null;
    }
}

/// <summary>
/// Paths to one captured dataset part on disk: the L1 event
/// file, the optional L2 tick file, plus the part's manifest and validation
/// sidecar locations.
/// </summary>
public sealed record NinjaTraderExportPart(
    string Directory,
    string L1EventsPath,
    string? L2TickPath,
    string? ManifestPath,
    string? ValidationPath)
{
    /// <summary>
    /// Throws if either file is missing, because FileInfo.Length does; the depth file adds zero
    /// when there is none.
    /// </summary>
    public long Bytes =>
        new FileInfo(L1EventsPath).Length + (L2TickPath is null ? 0L : new FileInfo(L2TickPath).Length);
}
