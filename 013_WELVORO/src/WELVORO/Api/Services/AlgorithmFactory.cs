/*
 * Looks up exactly one algorithm registration by name and optional plugin id. The registrations
 * come from the pinned catalog snapshot when it was built for this loader; otherwise they are
 * built fresh from the loader. Returns null when nothing matches and throws when the match is
 * ambiguous.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Engine;
using WELVORO.PluginSdk;
using Analytics.Series;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

/// <summary>
/// Resolves algorithm entries from the shared plugin registration catalog.
/// </summary>
public sealed partial class AlgorithmFactory
{
    /// <summary>
    /// Compared by reference with the pinned catalog's loader to decide whether the pinned
    /// registrations can be reused.
    /// </summary>
    private readonly PluginAlgorithmLoader? pluginLoader;
    private readonly ILogger<AlgorithmFactory> logger;

    private AlgorithmEntry? ResolveEntry(string algorithmName, string requestedPluginId)
    {
        var state = pinnedCatalog.Value;
        IReadOnlyList<AlgorithmCandidate>? catalog;
        // When both loaders are null, ReferenceEquals is true, so the pinned snapshot is still
        // used.
        if(state is not null && ReferenceEquals(state.Loader, pluginLoader))
        {
            catalog = state.Snapshot.Registrations;
        }
        else
        {
            catalog = pluginLoader?.CreateAlgorithmCandidates();
            if(catalog is null)
            {
                catalog = Array.Empty<AlgorithmCandidate>();
            }
        }

        string? pluginId = string.IsNullOrWhiteSpace(requestedPluginId) ? null : requestedPluginId;
        // The algorithm is the plugin itself when it implements IAlgorithm, else the wrapped
        // AlgorithmPlugin of an IExecutionPlugin, else null.
        var candidates = catalog.Select(registration => new AlgorithmEntry(
                registration,
                registration.Plugin as IAlgorithm ?? (registration.Plugin as IExecutionPlugin)?.AlgorithmPlugin))
            .Where(candidate => string.IsNullOrWhiteSpace(pluginId) || string.Equals(candidate.PluginId, pluginId, StringComparison.Ordinal))
            .Where(candidate => string.IsNullOrWhiteSpace(algorithmName) || string.Equals(candidate.Name, algorithmName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(candidate => candidate.Name, StringComparer.Ordinal)
            .ThenBy(candidate => candidate.PluginId, StringComparer.Ordinal)
            .ToArray();

        if(candidates.Length == 0)
        {
            logger.LogWarning(Resources.ProviderCatalog.BA(), pluginId ?? Resources.ProviderCatalog.Ba(), algorithmName);
            return null;
        }

        // Two plugins exposing the same name with no plugin id given throw here rather than one
        // being picked silently.
        if(candidates.Length > 1)
        {
            var choices = candidates.Select(candidate => $"{candidate.Name}:{candidate.PluginId}").Distinct(StringComparer.Ordinal);
            throw new InvalidOperationException(Resources.ProviderCatalog.BB() + algorithmName + Resources.ProviderCatalog.Bb() + string.Join(Resources.ProviderCatalog.BC(), choices) + Resources.ProviderCatalog.Bc());
        }

        return candidates[0];
    }
}
