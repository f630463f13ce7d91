/*
 * Builds the read-only lookup from a raw SIC-based key to a sector (Id, Name) pair: eleven
 * AddSector calls each pass three values from Localization.Messages plus one shared builder
 * dictionary, and the filled builder is then frozen.
 */
using System.Collections.Frozen;

namespace Backtesting;

/// <summary>
/// Broad v1 business taxonomy over Massive's raw SIC code.
/// </summary>
internal static partial class SectorMappings
{
    private static FrozenDictionary<string, (string Id, string Name)> Create()
    {
        // The builder and the frozen result both use ordinal comparison, so keys match by exact
        // characters with no case or culture folding.
        var map = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        AddSector(Localization.Messages.Ui(), Localization.Messages.Ud(), Localization.Messages.vw(), map);
        AddSector(Localization.Messages.UL(), Localization.Messages.UG(), Localization.Messages.vX(), map);
        AddSector(Localization.Messages.UK(), Localization.Messages.UF(), Localization.Messages.vx(), map);
        AddSector(Localization.Messages.Uh(), Localization.Messages.UC(), Localization.Messages.vY(), map);
        AddSector(Localization.Messages.UI(), Localization.Messages.UD(), Localization.Messages.vy(), map);
        AddSector(Localization.Messages.Uj(), Localization.Messages.Ue(), Localization.Messages.vZ(), map);
        AddSector(Localization.Messages.UJ(), Localization.Messages.UE(), Localization.Messages.vz(), map);
        AddSector(Localization.Messages.Uk(), Localization.Messages.Uc(), Localization.Messages.WA(), map);
        AddSector(Localization.Messages.UH(), Localization.Messages.Ub(), Localization.Messages.Wa(), map);
        AddSector(Localization.Messages.UM(), Localization.Messages.Ug(), Localization.Messages.WB(), map);
        AddSector(Localization.Messages.Ul(), Localization.Messages.Uf(), Localization.Messages.Wb(), map);
        // The frozen copy cannot be changed afterwards and is tuned for repeated lookups.
        return map.ToFrozenDictionary(StringComparer.Ordinal);
    }
}
