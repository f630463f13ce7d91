using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services;

public sealed partial class FactorRiskSectorClassificationService
{
    /// <summary>
    /// The base classification of a symbol: not yet supported, under the Massive SIC mapping of
    /// this version, with the reason given.
    /// </summary>
    private static WELVORO.Core.Risk.FactorRiskSectorClassification Classify(string symbol, DateOnly requestedAsOf, string reason) => new()
    {
        Symbol = symbol,
        RequestedAsOf = requestedAsOf,
        Provider = TradingVenueIds.Massive,
        Taxonomy = Taxonomy,
        MappingVersion = MappingVersion,
        Reason = reason,
    };

    /// <summary>Equity reference symbols hold ASCII letters and digits, dots and dashes only.</summary>
    private static bool IsUnsupportedSymbolCharacter(char character)
        => !(char.IsAsciiLetterOrDigit(character) || character is '.' or '-');

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _massiveHandler?.Dispose();
    }
}

/// <summary>Maps a four-digit SIC code to the sector id and name it falls in, as SectorMappings.Lookup does.</summary>
public delegate (string Id, string Name)? SectorMapper(string sicCode);
