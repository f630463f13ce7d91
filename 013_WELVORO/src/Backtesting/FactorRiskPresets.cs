/*
 * Picks the factor proxy list for a factor risk request and builds preset proxy lists for equity
 * sectors and multi-asset portfolios. ResolveFactorProxies checks the requested preset id against
 * the supplied presets. Factors given explicitly in the request win; the preset's factors are used
 * only when the request's list is empty. Both builders put fixed leading proxies first, then add
 * one proxy per table row through Proxy, passing the provider through unchanged.
 */
namespace Backtesting;

internal static partial class FactorRiskPresets
{
    internal const string MacroPresetId = "macro";
    internal const string UsEquitySectorsPresetId = "us-equity-sectors";
    internal const string UsEquitySectorsStylesPresetId = "us-equity-sectors-styles";
    internal const string GlobalMultiAssetPresetId = "global-multi-asset";
    internal const string GlobalMultiAssetCreditPresetId = "global-multi-asset-credit";
    internal const string CurrenciesMacroPresetId = "currencies-macro";

    internal static IReadOnlyList<global::WELVORO.Api.Models.FactorRiskProxyDefinition> ResolveFactorProxies(
        global::WELVORO.Api.Models.FactorRiskModelRequest request,
        IReadOnlyList<global::WELVORO.Api.Models.FactorRiskPreset> presets)
    {
        // A null list is rejected even when a valid preset is named, because an empty list, not
        // null, is what asks for the preset's factors.
        if (request.Factors is null)
        {
            throw new ArgumentException(Localization.Messages.uN());
        }

        // A blank id falls back to a default id from Messages. Any other id is trimmed and
        // lowercased, so " Macro " matches MacroPresetId.
        var presetId = string.IsNullOrWhiteSpace(request.PresetId)
            ? Localization.Messages.TC()
            : request.PresetId.Trim().ToLowerInvariant();
        // SingleOrDefault throws if two presets share an id, so preset ids must be unique.
        var preset = presets.SingleOrDefault(p => p.Id == presetId);
        // An unknown id is an error unless it equals one exempt id. That id goes on with preset
        // null, so it succeeds only if the request also supplies factors.
        if (preset is null && presetId != Localization.Messages.SL())
        {
            throw new ArgumentException(Localization.Messages.un() + request.PresetId + Localization.Messages.CL());
        }

        // When explicit factors are present, the named preset is only validated and its factors
        // are ignored.
        if (request.Factors.Count > 0)
        {
            return request.Factors;
        }

        // An empty factor list with no matching preset has nothing to fall back on, so it throws.
        return preset is not null
            ? preset.Factors
            : throw new ArgumentException(Localization.Messages.uO());
    }

    /// <summary>
    /// Returns 12 proxies: one leading proxy, then the 11 sectors in table order. All of them share
    /// the same data-source argument, and the sectors pass null as the fourth argument.
    /// </summary>
    private static IReadOnlyList<global::WELVORO.Api.Models.FactorRiskProxyDefinition> BuildEquitySectorProxies(
        string provider)
    {
        (string Name, string Proxy)[] sectors =
        [
            (Localization.Messages.uo(), Localization.Messages.Ub()),
            (Localization.Messages.uP(), Localization.Messages.UC()),
            (Localization.Messages.up(), Localization.Messages.UD()),
            (Localization.Messages.uQ(), Localization.Messages.Ud()),
            (Localization.Messages.uq(), Localization.Messages.UE()),
            (Localization.Messages.uR(), Localization.Messages.Ue()),
            (Localization.Messages.ur(), Localization.Messages.UF()),
            (Localization.Messages.uS(), Localization.Messages.UG()),
            (Localization.Messages.us(), Localization.Messages.Uf()),
            (Localization.Messages.uT(), Localization.Messages.Uc()),
            (Localization.Messages.ut(), Localization.Messages.Ug())
        ];

        return new[]
            {
                Proxy(Localization.Messages.co(), Localization.Messages.uU(), Localization.Messages.Rw(), Localization.Messages.uu(), provider)
            }
            .Concat(sectors.Select(sector =>
                Proxy(sector.Name, sector.Proxy, Localization.Messages.Rw(), null, provider)))
            .ToArray();
    }

    /// <summary>
    /// Returns 9 proxies: three leading proxies with their own data sources, then the six assets in
    /// table order, each carrying its own data source from the table.
    /// </summary>
    private static IReadOnlyList<global::WELVORO.Api.Models.FactorRiskProxyDefinition> BuildMultiAssetProxies(
        string provider)
    {
        (string Name, string Proxy, string DataSource)[] assets =
        [
            (Localization.Messages.Va(), Localization.Messages.VB(), Localization.Messages.Vb()),
            (Localization.Messages.VC(), Localization.Messages.Vc(), Localization.Messages.VD()),
            (Localization.Messages.Vd(), Localization.Messages.VE(), Localization.Messages.Ve()),
            (Localization.Messages.VF(), Localization.Messages.Vf(), Localization.Messages.VG()),
            (Localization.Messages.Vg(), Localization.Messages.VH(), Localization.Messages.Vh()),
            (Localization.Messages.VI(), Localization.Messages.Vi(), Localization.Messages.VJ())
        ];

        return new[]
            {
                Proxy(Localization.Messages.co(), Localization.Messages.uU(), Localization.Messages.Rw(), Localization.Messages.uu(), provider),
                Proxy(Localization.Messages.uV(), Localization.Messages.uv(), Localization.Messages.uW(), Localization.Messages.uw(), provider),
                Proxy(Localization.Messages.uy(), Localization.Messages.uZ(), Localization.Messages.uz(), Localization.Messages.VA(), provider)
            }
            .Concat(assets.Select(asset =>
                Proxy(asset.Name, asset.Proxy, asset.DataSource, null, provider)))
            .ToArray();
    }
}
