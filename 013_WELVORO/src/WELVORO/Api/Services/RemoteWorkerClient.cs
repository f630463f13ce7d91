/*
 * Builds the plugin-source snapshot sent to a remote worker, plus the query strings for its list
 * and filter endpoints. BuildSourceSnapshot chooses either the hashes the caller asked for or
 * every loaded plugin, and checks each requested hash against payloads that are either passed in
 * or freshly loaded. BuildDateQuery and BuildFilteredUrl assemble query strings whose parameter
 * prefixes, separators and date format all come from Localization.Messages. Both helpers are
 * static, so they use no client state.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using WELVORO.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class RemoteWorkerClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly ILogger<RemoteWorkerClient> logger;
    private readonly RemoteWorkerConfiguration configuration;
    private readonly TimeSpan _pollInterval;
    private readonly Func<IReadOnlyList<LoadedPluginSourcePayload>>? _loadedPluginSourcesProvider;
    private bool _disposed;

    /// <summary>
    /// Equals 16,777,216 bytes.
    /// </summary>
    private const int MaxResponseBodyBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Collects the plugin sources the worker should use: the explicitly requested hashes, or every
    /// loaded plugin when none are given. A null payload list means a requested source couldn't be
    /// matched to a loaded plugin.
    /// </summary>
    internal PluginSourceSnapshot BuildSourceSnapshot(
        IReadOnlyDictionary<string, string>? requiredHashes,
        bool explicitHashesOnly = false,
        IReadOnlyList<LoadedPluginSourcePayload>? capturedPayloads = null)
    {
        // Copies the keys into a case-insensitive dictionary; ToDictionary throws if two requested
        // names differ only in case.
        var required = requiredHashes?.ToDictionary(
            kv => kv.Key,
            kv => kv.Value,
            StringComparer.OrdinalIgnoreCase);

        // When sync is skipped, the requested hashes are returned unchecked, with an empty,
        // non-null payload list.
        if (configuration.SkipAlgorithmSync)
        {
            return new PluginSourceSnapshot(required, Array.Empty<LoadedPluginSourcePayload>());
        }

        // In this mode a missing hash map means nothing is sent, so loaded plugins are never read.
        if (explicitHashesOnly && required is null)
        {
            return new PluginSourceSnapshot(null, Array.Empty<LoadedPluginSourcePayload>());
        }

        // Caller-captured payloads take priority over a fresh lookup; they are rehashed below
        // because they may be out of date.
        var sourcePayloads = capturedPayloads ?? GetLoadedPluginSources();

        if (required is null)
        {
            // Every loaded plugin becomes required. Two loaded plugins whose names differ only in
            // case would make ToDictionary throw.
            required = sourcePayloads.ToDictionary(
                p => p.PluginName,
                p => p.Hash,
                StringComparer.OrdinalIgnoreCase);
            // An empty loaded set yields a null map rather than an empty one.
            return new PluginSourceSnapshot(required.Count != 0 ? required : null, sourcePayloads);
        }

        var filtered = new List<LoadedPluginSourcePayload>();
        // The result is all-or-nothing: with two requested plugins where only the second fails,
        // the whole snapshot gets null payloads.
        foreach (var (name, hash) in required)
        {
            var match = sourcePayloads.FirstOrDefault(p =>
                string.Equals(p.PluginName, name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(p.Hash, hash, StringComparison.OrdinalIgnoreCase));
            // A plugin fails the check if its hash is blank, nothing matches both name and hash,
            // it has no files, or any file has blank content.
            if (string.IsNullOrWhiteSpace(hash)
                || match is null
                || match.Files.Count == 0
                || match.Files.Any(file => string.IsNullOrWhiteSpace(file.Content)))
            {
                return new PluginSourceSnapshot(required, null);
            }

            // Captured payloads may be stale, so their content must still produce the requested hash.
            if (capturedPayloads is not null
                && !string.Equals(PluginAlgorithmLoader.ComputeSourcesHash(match.Files), hash, StringComparison.OrdinalIgnoreCase))
            {
                // Freshly loaded payloads skip this recomputation.
                return new PluginSourceSnapshot(required, null);
            }

            filtered.Add(match);
        }

        return new PluginSourceSnapshot(required, filtered);
    }

    private static string BuildDateQuery(
        string basePath,
        DateTime? from,
        DateTime? to,
        int limit,
        bool includeOptional = false)
    {
        // The limit is always present and clamped: 0 becomes 1 and 5000 becomes 2000. As a result
        // the query separator is always appended.
        var query = new List<string>
        {
            $"{Localization.Messages.BDN()}{Math.Clamp(limit, 1, 2000)}"
        };

        if (from.HasValue)
        {
            // Dates are converted to UTC before formatting. A value whose Kind is Unspecified is
            // treated as local time by ToUniversalTime.
            query.Add(Localization.Messages.BDn()
                + Uri.EscapeDataString(from.Value.ToUniversalTime().ToString(Localization.Messages.DQ())));
        }

        if (to.HasValue)
        {
            query.Add(Localization.Messages.BDO()
                + Uri.EscapeDataString(to.Value.ToUniversalTime().ToString(Localization.Messages.DQ())));
        }

        if (includeOptional)
        {
            // This parameter is added as a fixed string with no value.
            query.Add(Localization.Messages.BDo());
        }

        return basePath + Localization.Messages.BDP() + string.Join(Localization.Messages.BDp(), query);
    }

    private static string BuildFilteredUrl(
        string basePath,
        string key,
        decimal? amount,
        string category,
        int? first = null,
        int? second = null,
        string? search = null,
        DateTime? from = null,
        DateTime? to = null)
    {
        var query = new List<string>();

        if (!string.IsNullOrWhiteSpace(key))
        {
            query.Add(Localization.Messages.BDQ() + Uri.EscapeDataString(key));
        }

        if (amount.HasValue)
        {
            // Invariant culture keeps the decimal point stable, so 12.5 is written as "12.5" and
            // never as "12,5".
            query.Add(Localization.Messages.BDq() + amount.Value.ToString(CultureInfo.InvariantCulture));
        }

        if (!string.IsNullOrWhiteSpace(category))
        {
            query.Add(Localization.Messages.BDR() + Uri.EscapeDataString(category));
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            query.Add(Localization.Messages.BDr() + Uri.EscapeDataString(search));
        }

        if (from.HasValue)
        {
            // Unlike BuildDateQuery, these dates are formatted as given, with no UTC conversion.
            query.Add(Localization.Messages.BDn()
                + Uri.EscapeDataString(from.Value.ToString(Localization.Messages.DQ())));
        }

        if (to.HasValue)
        {
            query.Add(Localization.Messages.BDO()
                + Uri.EscapeDataString(to.Value.ToString(Localization.Messages.DQ())));
        }

        if (first.HasValue)
        {
            query.Add($"{Localization.Messages.BDS()}{first.Value}");
        }

        if (second.HasValue)
        {
            query.Add($"{Localization.Messages.BDs()}{second.Value}");
        }

        // With no filters set, the base path is returned without a trailing separator.
        if (query.Count == 0)
        {
            return basePath;
        }

        return basePath + Localization.Messages.BDP() + string.Join(Localization.Messages.BDp(), query);
    }
}
