/*
 * Builds screener row and group specs from requested symbol groups, and declares a UI command
 * whose Normalize delegate receives its own descriptor and a JSON object and returns a JSON
 * object. Requests are handled in order: each group with symbols gets a group spec, then its rows
 * with the shared broker, timeframe and lookback defaults.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using WELVORO.Api.Models;
using WELVORO.Screener.Models;

namespace WELVORO.Api.Services;

public sealed record UiCommandDescriptor(
    string Name,
    string Description,
    string[] Targets,
    IReadOnlyList<UiCommandParameterDto> Parameters,
    Func<UiCommandDescriptor, JsonObject, JsonObject> Normalize);

public static partial class UiMarketScreenerConfigFactory
{
    public const string DefaultName = "Market Screener";
    public const string DefaultTimeframe = "minute";
    public const int DefaultLookbackBars = 240;

    /// <summary>
    /// Returns both lists together, and throws ArgumentException when no request yields a row, so
    /// callers never get an empty row list.
    /// </summary>
    private static (List<ScreenerRowSpec> Rows, List<ScreenerGroupSpec> Groups) BuildRowsAndGroups(
        string defaultBrokerIdOrBrokerName,
        string defaultTimeframe,
        int defaultLookbackBars,
        IReadOnlyList<UiMarketScreenerSymbolGroupRequest> symbolGroups)
    {
        var rows = new List<ScreenerRowSpec>();
        var groups = new List<ScreenerGroupSpec>();

        for (var groupIndex = 0; groupIndex < symbolGroups.Count; groupIndex++)
        {
            var requestedGroup = symbolGroups[groupIndex];
            // Null or empty symbol lists are skipped, as are groups whose symbols all normalize
            // away, so neither kind adds a group spec.
            if (requestedGroup.Symbols is not { Count: > 0 })
                continue;

            var symbols = NormalizeSymbols(requestedGroup.Symbols).ToArray();
            if (symbols.Length == 0)
                continue;

            // A blank id becomes the BrJ message plus the 1-based request index, so a blank third
            // request gets suffix 3 even when earlier requests were skipped.
            var groupId = string.IsNullOrWhiteSpace(requestedGroup.GroupId)
                ? $"{Localization.Messages.BrJ()}{groupIndex + 1}"
                : NormalizeOptionalGroupValue(requestedGroup.GroupId);
            var displayTitle = string.IsNullOrWhiteSpace(requestedGroup.Title)
                ? groupId
                : requestedGroup.Title.Trim();
            groups.Add(CreateGroupSpec(
                groupId,
                displayTitle,
                groupIndex));

            AddRows(
                rows,
                symbols,
                groupId,
                defaultBrokerIdOrBrokerName,
                defaultTimeframe,
                defaultLookbackBars);
        }

        if (rows.Count == 0)
            throw new ArgumentException(Localization.Messages.Brj());

        return (rows, groups);
    }
}
