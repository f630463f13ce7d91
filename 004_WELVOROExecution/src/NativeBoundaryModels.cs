/*
 * Plain data shapes for talking to a separate execution worker and reporting its state. A request
 * carries a command and a fresh id. A response returns success or an error, plus an optional hello
 * or health payload. The status and availability types combine capability flags, strategy host
 * state and license status. Every settable property is init-only, so values are fixed when the
 * object is built.
 */
namespace WELVORO.Execution;

public sealed class NativeBoundaryRequest
{
    /// <summary>
    /// Each new request gets its own GUID, formatted "D" (hyphenated, 36 characters), unless the
    /// caller supplies an id.
    /// </summary>
    public string RequestId { get; init; } = Guid.NewGuid().ToString("D");

    public string Command { get; init; } = string.Empty;

    public string ClientName { get; init; } = "price-action-maker";
}

public sealed class NativeBoundaryResponse
{
    /// <summary>
    /// Unlike the request, there is no generated id here; an unset response carries an empty
    /// string.
    /// </summary>
    public string RequestId { get; init; } = string.Empty;

    public bool Success { get; init; }

    public string? Error { get; init; }

    /// <summary>
    /// Hello and Health are both nullable and nothing here makes exactly one of them present, so
    /// readers must check each for null.
    /// </summary>
    public NativeBoundaryHelloPayload? Hello { get; init; }

    public NativeBoundaryHealthSnapshot? Health { get; init; }
}

public sealed class NativeBoundaryHelloPayload
{
    public string WorkerName { get; init; } = "WELVORO.Execution.Host";

    public string WorkerVersion { get; init; } = string.Empty;

    public DateTime StartedAtUtc { get; init; }

    public NativeBoundaryCapabilities Capabilities { get; init; } = new();

    public StrategyHostStatusSnapshot? StrategyHost { get; init; }
}

public sealed class NativeBoundaryHealthSnapshot
{
    public string Status { get; init; } = "unknown";

    public DateTime StartedAtUtc { get; init; }

    public DateTime CheckedAtUtc { get; init; }

    public int ActiveSessions { get; init; }

    public int TotalRequests { get; init; }

    public NativeBoundaryCapabilities Capabilities { get; init; } = new();

    public StrategyHostStatusSnapshot? StrategyHost { get; init; }
}

public sealed class NativeBoundaryCapabilities
{
    public bool SupportsBacktests { get; init; }

    public bool SupportsOptimizations { get; init; }

    public bool SupportsPortfolioBacktests { get; init; }

    public bool SupportsPortfolioOptimizations { get; init; }

    /// <summary>
    /// Of the capability flags only this one defaults to true, so a bare new() reports the managed
    /// bridge as supported with mode "named-pipe-stdio" and no backtest or optimization support.
    /// </summary>
    public bool SupportsManagedStrategyBridge { get; init; } = true;

    public string StrategyBridgeMode { get; init; } = "named-pipe-stdio";
}

public sealed class NativeExecutionBoundaryStatusResponse
{
    public bool Enabled { get; init; }

    public bool AutoStartBoundary { get; init; }

    public string PipeName { get; init; } = string.Empty;

    public string ExecutablePath { get; init; }

    public bool ExecutableExists { get; init; }

    public string Status { get; init; } = "unknown";

    public string? Error { get; init; }

    public DateTime CheckedAtUtc { get; init; }

    /// <summary>
    /// Nullable here, unlike the start times in the hello and health payloads.
    /// </summary>
    public DateTime? WorkerStartedAtUtc { get; init; }

    public NativeBoundaryCapabilities? Capabilities { get; init; }

    public StrategyHostStatusSnapshot? StrategyHost { get; init; }

    /// <summary>
    /// Defaults to a new license status object, so the forwarding properties below can read it
    /// without a null check unless it is set to null.
    /// </summary>
    public NativeLicenseStatusResponse LicenseStatus { get; init; } = new();

    /// <summary>
    /// These get-only properties read LicenseStatus on every access and store nothing themselves;
    /// EntitledFeatures returns that object's own list, so changes to it are shared.
    /// </summary>
    public List<string> EntitledFeatures => LicenseStatus.EntitledFeatures;

    public DateTime? RefreshRequiredAtUtc => LicenseStatus.RefreshRequiredAtUtc;

    public DateTime? ExpiresAtUtc => LicenseStatus.ExpiresAtUtc;

    public int? OfflineDaysRemaining => LicenseStatus.OfflineDaysRemaining;

    public string? IntegrityStatus => LicenseStatus.IntegrityStatus;

    public bool HostSignatureValid => LicenseStatus.HostSignatureValid;

    public bool DllSignatureValid => LicenseStatus.DllSignatureValid;
}

public sealed class NativeExecutionAvailability
{
    public bool Enabled { get; init; }

    public bool Reachable { get; init; }

    public bool SupportsBacktests { get; init; }

    public bool SupportsOptimizations { get; init; }

    public string? Error { get; init; }

    public string? ErrorCode { get; init; }

    /// <summary>
    /// Starts as a new license status object rather than null.
    /// </summary>
    public NativeLicenseStatusResponse LicenseStatus { get; init; } = new();
}

public sealed class UserTradingSettingsResponse
{
    public string UserId { get; init; }

    /// <summary>
    /// Confirmation defaults to on while LiveConfirmationConfigured starts false, so a fresh object
    /// asks for confirmation yet reports it as not configured.
    /// </summary>
    public bool ConfirmOnLive { get; init; } = true;

    public bool LiveConfirmationConfigured { get; init; }
}
