using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The fleet risk store's files: the saved limits of every account, the breach log (one JSON line
/// a breach) and the per-account day baselines, all in one folder.
/// </summary>
public sealed partial class FleetRiskStore
{
    private readonly object _limitsGate = new();

    public FleetRiskStore(string directory)
    {
        _limitsPath = Path.Combine(directory, "limits.json");
        _breachesPath = Path.Combine(directory, "breaches.jsonl");
        _baselinePath = Path.Combine(directory, "day-baselines.json");
    }

    /// <summary>The saved limits of every account.</summary>
    public IReadOnlyList<FleetRiskLimitsDto> GetAllLimits()
    {
        lock (_limitsGate) return Limits().Values.ToList();
    }

    /// <summary>An unset limit passes; a set one must not be negative.</summary>
    private static void ValidateNonNegative(decimal? value, string label)
    {
        if (value is < 0m)
            throw new FleetRiskValidationException($"The {label} must not be negative when set.");
    }

    private sealed class LimitsSnapshot
    {
        public List<FleetRiskLimitsDto> Accounts { get; init; } = [];
    }
}

/// <summary>The account's figures at the start of its trading day, that daily loss is measured from.</summary>
public sealed record FleetRiskDayBaseline
{
    public string AccountKey { get; init; } = string.Empty;
}

/// <summary>Thrown when a fleet risk budget is refused; the endpoints answer 400 with its message.</summary>
public sealed class FleetRiskValidationException(string message) : Exception(message);
