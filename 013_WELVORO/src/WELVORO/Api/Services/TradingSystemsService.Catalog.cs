/*
 * Builds the trading-system catalog from guide artifacts. Each artifact loaded through
 * _loadGuideSystems is normalized by ToDefinition and turned into a catalog item. The items are
 * then sorted and summed up into a status and a message. The same class also picks a setup
 * detector from a system's chart templates, fills in a derived session parameter, and formats
 * short detail text for catalog entries and historical-example runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Algorithms;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

public sealed partial class TradingSystemsService
{
    public const long CTraderAccountId = 0L;

    /// <summary>
    /// Factories and lookups the service calls instead of building its collaborators itself; of
    /// these, only _loadGuideSystems is called in this file.
    /// </summary>
    private readonly Func<string, IChartIndicatorPlugin> _createIndicatorRunner;
    private readonly Func<string, PluginIndicatorCatalogEntry> _resolveIndicatorMetadata;
    private readonly Func<IDataLoader> _createDataLoader;
    private readonly Func<DateTime> _now;
    private readonly Func<IReadOnlyList<TradingSystemGuideArtifactItem>> _loadGuideSystems;
    private readonly Func<IReadOnlyDictionary<string, IndicatorDefinition>> _timeframeCatalog;
    private readonly Func<string, string, IChartSessionCalendar> _createSessionCalendar;
    private readonly Func<IndicatorRequest, CancellationToken, Task<IndicatorResult>> _createchartTemplateRunner;

    public TradingSystemCatalogResponse GetCatalog()
    {
        var status = string.Empty;
        var message = string.Empty;

        // Ids are compared without regard to case, so when two artifacts' ids differ only in case,
        // the later one replaces the earlier.
        var systems = new Dictionary<string, TradingSystemCatalogItemDto>(StringComparer.OrdinalIgnoreCase);

        var guideSystems = _loadGuideSystems();
        foreach (var guideSystem in guideSystems)
            systems[guideSystem.Id] = CreateCatalogItem(ToDefinition(guideSystem));

        var items = systems.Values
            .OrderBy(item => item.Order)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Status comes from how many items report IsAvailable: none gives "Idle", all gives
        // "Ready", and a partial count gives a third status. An empty list also has zero
        // available, so it lands on "Idle".
        var enabledCount = items.Count(item => item.IsAvailable);
        if (enabledCount == 0)
            status = "Idle";
        else if (enabledCount == items.Count)
            status = "Ready";
        else
            status = "";

        // The partial-availability branch reports both counts; for example, 2 of 3 available gives
        // "2 ready, 3 guide-backed systems total.".
        switch (status)
        {
            case "Ready":
                message = $"{items.Count}";
                break;
            case "":
                message = $"{enabledCount} ready, {items.Count} guide-backed systems total.";
                break;
            default:
                // Covers "Idle"; the no-specifications text appears only when the catalog has no
                // items at all.
                message = items.Count == 0 ? "No trading-system specifications are available." : "";
                break;
        }

        return new TradingSystemCatalogResponse
        {
            PluginStatus = status,
            PluginMessage = message,
            Systems = items
        };
    }

    /// <summary>
    /// Maps the system's ChartTemplateIds to known definitions, skipping ids that are absent from
    /// definitionsByTemplateId. It keeps each survivor's position in the declared list so that it
    /// can break ties later.
    /// </summary>
    private static IndicatorDefinition ResolveSetupDetector(
        TradingSystemDefinition definition,
        Timeframe timeframe,
        IReadOnlyDictionary<string, string> parameters,
        IReadOnlyDictionary<string, IndicatorDefinition> definitionsByTemplateId)
    {
        var availableTemplates = definition.ChartTemplateIds
            .Select((templateId, index) =>
            {
                if (definitionsByTemplateId.TryGetValue(templateId, out var matchedDefinition))
                    return (Index: index, Definition: matchedDefinition);

                return ((int Index, IndicatorDefinition Definition)?)null;
            })
            .Where(static template => template.HasValue)
            .Select(template => template!.Value)
            .ToList();

        // Throws only when not one declared template resolves; the message lists every requested
        // id.
        if (availableTemplates.Count == 0)
        {
            throw new InvalidOperationException(
                $"Trading system '{definition.Id}' does not resolve to any known chartTemplate. Requested template(s): {string.Join(", ", definition.ChartTemplateIds)}.");
        }

        parameters.TryGetValue(DetectionParameters.SessionCandidate, out var sessionCandidate);

        // Picks the definition whose Family sorts first ignoring case, then the earliest declared.
        // For example, with ids [x, y, z] where x is unknown, y has family "Swing" and z has
        // family "Order", z wins.
        return availableTemplates
            .OrderBy(template => template.Definition.Family,
                StringComparer.OrdinalIgnoreCase)
            .ThenBy(template => template.Index)
            .First()
            .Definition;
    }

    /// <summary>
    /// Rewrites the session-candidate parameter only when the caller already put that key in. With
    /// no profiles it becomes 1, and with one profile it becomes that profile's value. With several
    /// profiles it becomes 2 for symbols in SessionSelectableSymbols (exact, case-sensitive match)
    /// and 1 otherwise.
    /// </summary>
    private static void ApplyDerivedSessionParameters(TradingSystemDefinition definition, string symbol, IDictionary<string, string> parameters)
    {
        if (!parameters.ContainsKey(DetectionParameters.SessionCandidate))
            return;

        int session;
        var profileCount = definition.SessionProfiles.Count;
        if (profileCount == 0)
            session = 1;
        else if (profileCount == 1)
            session = definition.SessionProfiles[0];
        else if (!SessionSelectableSymbols.Contains(symbol, StringComparer.Ordinal))
            session = 1;
        else
            session = 2;

        // Formatted with the invariant culture so the stored text does not vary with the machine's
        // locale.
        parameters[DetectionParameters.SessionCandidate] = session.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Always starts with the setup type and symbol. A session label follows only when the
    /// parameters hold a session candidate, and the session detail only when session is above zero.
    /// </summary>
    private static string BuildCatalogDetail(TradingSystemDefinition definition, string symbol, IReadOnlyDictionary<string, string> parameters, int session)
    {
        string sessionLabel;
        if (!parameters.TryGetValue(DetectionParameters.SessionCandidate, out var candidate))
            sessionLabel = string.Empty;
        else if (candidate == "")
            sessionLabel = "";
        else if (candidate == "")
            sessionLabel = "";
        else
            sessionLabel = "";

        var sessionDetail = session > 0
            ? $"{session}{Pluralize(session, "", "")}{(session == 1 ? "" : "")}"
            : string.Empty;

        return $"Setup: {definition.SetupType} for {symbol}.{sessionLabel}{sessionDetail}";
    }

    /// <summary>
    /// Has three shapes: a run that did not complete reports sessions, symbol, setup type and
    /// candidates; a completed run with no matches reports only the evaluated count; otherwise it
    /// reports matches against evaluated.
    /// </summary>
    private static string BuildHistoricalExampleDetail(
        TradingSystemDefinition definition,
        string symbol,
        int sessionCount,
        int evaluatedCount,
        int candidateCount,
        int matchCount,
        bool completed)
    {
        if (!completed)
            return $"{sessionCount}{symbol}{Pluralize(sessionCount, "", "")}{definition.SetupType}{candidateCount}";

        if (matchCount == 0)
            return $"{evaluatedCount}";

        return $"{matchCount}{Pluralize(matchCount, "", "")}{evaluatedCount}";
    }
}
