namespace WELVORO.Core.Models;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The built-in asset class→fill-style mapping, the defaults the journal consults when establishing its
/// initial configuration.
/// </summary>
public static class FillStyleDefaults
{
    /// <summary>
    /// This must hold an entry for every AssetClass member. Normalize and Resolve index it per
    /// member and throw KeyNotFoundException for any member left out.
    /// </summary>
    private static readonly IReadOnlyDictionary<AssetClass, FillStyle> builtIn = new Dictionary<AssetClass, FillStyle>
    {
        [AssetClass.Forex]  = FillStyle.CTrader,
        [AssetClass.CFD]    = FillStyle.CTrader,
        [AssetClass.Future] = FillStyle.Standard,
        [AssetClass.Equity] = FillStyle.Standard,
        [AssetClass.Crypto] = FillStyle.Standard,
        [AssetClass.Option] = FillStyle.Standard,
        [AssetClass.Index] = FillStyle.Standard,
        [AssetClass.Commodities] = FillStyle.Standard,
        [AssetClass.Derivatives] = FillStyle.Standard,
    };

    /// <summary>Gets the built-in asset class→fill-style mapping.</summary>
    public static IReadOnlyDictionary<AssetClass, FillStyle> BuiltIn => builtIn;

    /// <summary>
    /// Gets the built-in table keyed by the short asset-class names of <see cref="AssetClass"/> — the form
    /// the journal seeds its initial <c>FillStyles</c> configuration from.
    /// </summary>
    public static IReadOnlyDictionary<string, string> BuiltInTable { get; } =
        builtIn.ToDictionary(c => c.Key.ToString(), c => c.Value.ToString());

    /// <summary>
    /// Normalises a configured table onto every <see cref="AssetClass"/>: each entry names an
    /// <see cref="AssetClass"/> such as <c>Forex</c> or <c>Future</c> and a <see cref="FillStyle"/> such as
    /// <c>CTrader</c> or <c>Standard</c>; any asset class the configuration omits is carried forward from
    /// the built-in default; an unrecognized key or value is reported as a validation error naming the
    /// offending class and value together with the accepted values. The result is returned keyed by the
    /// names of <see cref="AssetClass"/> regardless of how the input was keyed.
    /// </summary>
    /// <remarks>
    /// Pure. The errors are returned through <paramref name="errors"/> so the caller can refuse the
    /// configuration and name the offending value.
    /// </remarks>
    public static Dictionary<string, string> Normalize(
        IReadOnlyDictionary<string, string> overrides,
        ICollection<string> errors)
    {
        // Copied so overrides never touch the shared static table. Starting from the defaults is
        // what carries omitted classes forward.
        Dictionary<AssetClass, FillStyle> effective = BuiltIn.ToDictionary(c => c.Key, c => c.Value);
        // A null table counts as empty, so the result is the built-in defaults.
        foreach ((var assetClassName, var fillStyleName) in overrides ?? new Dictionary<string, string>())
        {
            // The parse is case-sensitive. Numeric text such as "99" parses to an undefined value,
            // which IsDefined rejects.
            if (!Enum.TryParse(assetClassName, out AssetClass assetClass) || !Enum.IsDefined(assetClass))
            {
                errors.Add($"FillStyles: asset class '{assetClassName}' is not one of {string.Join(", ", Enum.GetNames<AssetClass>())}.");
                // A rejected entry keeps the default and the loop goes on, so every bad entry is
                // reported in one pass.
                continue;
            }

            if (!Enum.TryParse(fillStyleName, out FillStyle fillStyle) || !Enum.IsDefined(fillStyle))
            {
                errors.Add($"FillStyles: for asset class '{assetClassName}', fill style '{fillStyleName}' is not one of {string.Join(", ", Enum.GetNames<FillStyle>())}.");
                continue;
            }

            // If two keys parse to the same class, the one enumerated last wins.
            effective[assetClass] = fillStyle;
        }

        return Enum.GetValues<AssetClass>().ToDictionary(c => c.ToString(), c => effective[c].ToString());
    }

    /// <summary>
    /// Resolves the fill style for <paramref name="assetClass"/> from a normalised table. An
    /// unrecognized value falls back to the asset class's built-in default.
    /// </summary>
    public static FillStyle Resolve(IReadOnlyDictionary<string, string> table, AssetClass assetClass)
    {
        // A missing key or an unparsable value falls back to the built-in default, so a table
        // lacking some classes still resolves.
        return table.TryGetValue(assetClass.ToString(), out var configured)
            && Enum.TryParse(configured, out FillStyle style)
                ? style
                : BuiltIn[assetClass];
    }
}
