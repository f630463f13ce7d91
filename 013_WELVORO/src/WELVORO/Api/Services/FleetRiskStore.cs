/*
 * Keeps per-account fleet risk limits, day baselines and a breach history in files, and loads each
 * into an in-memory cache on first access. SaveLimits validates a request, replaces that account's
 * entry under _limitsGate and rewrites the whole limits snapshot. Breaches keeps the newest
 * records from a JSON-lines log, newest first.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Security;
using System.Text.Json;

namespace WELVORO.Api.Services;

public sealed partial class FleetRiskStore
{
    /// <summary>
    /// The cap applies to raw lines before blank or unreadable ones are skipped, so those lines
    /// also count toward it.
    /// </summary>
    public const int MaxBreachesInMemory = 1_000;

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Unindented options for the one-object-per-line breach log, parsed line by line.
    /// </summary>
    private static readonly JsonSerializerOptions LineSerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _limitsPath;
    private readonly string _breachesPath;
    private readonly string _baselinePath;
    /// <summary>
    /// These caches stay null until first use and are then kept; the files are not reread
    /// afterwards.
    /// </summary>
    private Dictionary<string, FleetRiskDayBaseline>? _baselines;
    private Dictionary<string, FleetRiskLimitsDto>? _limits;
    private LinkedList<FleetRiskBreachDto>? _breaches;

    private Dictionary<string, FleetRiskDayBaseline> Baselines()
    {
        if (_baselines is not null) return _baselines;
        // Case-insensitive keys make "ABC" and "abc" one entry, and a later record in the file
        // replaces an earlier one.
        _baselines = new Dictionary<string, FleetRiskDayBaseline>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(_baselinePath))
                foreach (var record in JsonSerializer.Deserialize<List<FleetRiskDayBaseline>>(File.ReadAllText(_baselinePath), SerializerOptions) ?? [])
                    if (!string.IsNullOrWhiteSpace(record.AccountKey)) _baselines[record.AccountKey] = record;
        }
        // A torn baseline write cannot block new risk operations.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
        // The file is fully deserialized before any record is added, so a failure leaves the
        // cached dictionary empty, and it stays cached.
        return _baselines;
    }

    public FleetRiskLimitsDto SaveLimits(FleetRiskLimitsDto request, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A key that Normalize rejects (null) stops the save before any limit is checked.
        var key = LiveAccountKey.Normalize(request.AccountKey)
            ?? throw new FleetRiskValidationException("Select a live account before saving a fleet risk budget.");
        ValidateNonNegative(request.DailyLossLimit, "daily loss limit");
        ValidateNonNegative(request.MaxGrossExposureLots, "maximum exposure");
        ValidateNonNegative(request.MaxUsedMargin, "maximum used margin");
        ValidateNonNegative(request.PerSessionLossLimit, "per-session loss limit");
        // Relational patterns never match null, so an unset optional limit passes these checks: a
        // null MaxOrdersPerMinute is accepted, while 0 or 10_001 is rejected.
        if (request.MaxOpenPositions is < 0)
            throw new FleetRiskValidationException("Maximum open positions must be at least 1 when set.");
        if (request.MaxOrdersPerMinute is < 1 or > 10_000)
            throw new FleetRiskValidationException("Maximum orders per minute must be at least 5 when set.");
        // The accepted range is 5 to 86,400 inclusive.
        if (request.FeedSilenceSeconds is < 5 or > 86_400)
            throw new FleetRiskValidationException("Feed silence threshold must be 15-86400 seconds (15 s - 24 h) when set.");

        FleetRiskLimitsDto? previous;
        // The lazy load, the update and the file write all happen under one lock, so concurrent
        // saves cannot interleave snapshot writes.
        lock (_limitsGate)
        {
            var limits = Limits();
            limits.TryGetValue(key, out previous);
            // A fresh record carries the normalized key, and Version counts saves per account: the
            // first save gives 1 and the next gives 2.
            limits[key] = new FleetRiskLimitsDto
            {
                AccountKey = key,
                Enabled = request.Enabled,
                DailyLossLimit = request.DailyLossLimit,
                MaxGrossExposureLots = request.MaxGrossExposureLots,
                MaxUsedMargin = request.MaxUsedMargin,
                MaxOpenPositions = request.MaxOpenPositions,
                PerSessionLossLimit = request.PerSessionLossLimit,
                MaxOrdersPerMinute = request.MaxOrdersPerMinute,
                FeedSilenceSeconds = request.FeedSilenceSeconds,
                UpdatedAtUtc = nowUtc,
                Version = (previous?.Version ?? 0) + 1
            };
            Directory.CreateDirectory(Path.GetDirectoryName(_limitsPath)!);
            // Every save rewrites the snapshot with all accounts, not just the changed one.
            OwnerOnlyAtomicFile.WriteAllText(_limitsPath, JsonSerializer.Serialize(new LimitsSnapshot { Accounts = limits.Values.ToList() }, SerializerOptions));
            return limits[key];
        }
    }

    /// <summary>
    /// Unlike Baselines, a read or JSON error propagates here and leaves _limits null, so the next
    /// call retries the load.
    /// </summary>
    private Dictionary<string, FleetRiskLimitsDto> Limits()
    {
        if (_limits is not null)
        {
            return _limits;
        }

        var limits = new Dictionary<string, FleetRiskLimitsDto>(StringComparer.OrdinalIgnoreCase);

        if (!File.Exists(_limitsPath))
        {
            return _limits = limits;
        }

        var file = JsonSerializer.Deserialize<LimitsSnapshot>(File.ReadAllText(_limitsPath), SerializerOptions);
        foreach (var item in file?.Accounts ?? new List<FleetRiskLimitsDto>())
        {
            // Keys are normalized on load, so differently written forms of one account merge with
            // last one winning, and unusable keys are dropped.
            var key = LiveAccountKey.Normalize(item.AccountKey);
            if (key is not null)
            {
                limits[key] = item;
            }
        }

        return _limits = limits;
    }

    private LinkedList<FleetRiskBreachDto> Breaches()
    {
        if (_breaches is not null) return _breaches;
        _breaches = [];
        if (!File.Exists(_breachesPath)) return _breaches;
        foreach (var line in File.ReadLines(_breachesPath).Reverse().Take(MaxBreachesInMemory))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                // A line holding literal null deserializes to null and is skipped.
                if (JsonSerializer.Deserialize<FleetRiskBreachDto>(line, LineSerializerOptions) is { } record)
                    _breaches.AddLast(record);
            }
            catch (JsonException)
            {
                // A torn final line after process interruption must not prevent later operations from preserving
                // the readable breach history.
            }
        }
        return _breaches;
    }
}
