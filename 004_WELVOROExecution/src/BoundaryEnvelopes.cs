/*
 * Defines the JSON message shapes for two request/response protocols, the native boundary and the
 * strategy host boundary, plus a source-generated System.Text.Json context that covers all of
 * them. Each protocol has a request envelope that carries a method name, an optional command id,
 * an optional runtime token and a raw Payload. Its response envelope carries Ok, an optional
 * Payload and error fields. The typed hello, health, capabilities, license and status classes are
 * registered with the same context, so a Payload can be read into one of them, or built from one,
 * without reflection. The context writes camelCase names and reads names case-insensitively.
 */
using System.Text.Json;

namespace WELVORO.Execution;

// ==========================================================
// Native Boundary Protocol (welvoro-native-v1) Typed Payloads
// ==========================================================
public class NativeBoundaryRequest {
    /// <summary>
    /// Defaults to "1.0" here, while both strategy host envelopes default to "2.0".
    /// </summary>
    public string SchemaVersion { get; set; } = "1.0";
    public string? CommandId { get; set; }
    /// <summary>
    /// A request created without setting Method asks for "health.get".
    /// </summary>
    public string Method { get; set; } = "health.get";
    public string? RuntimeToken { get; set; }
    /// <summary>
    /// Holds the method-specific body as raw JSON. Null means no body, and because the context sets
    /// no ignore condition, null is written as JSON null rather than omitted.
    /// </summary>
    public JsonElement? Payload { get; set; }
}

public class NativeBoundaryResponse {
    public string SchemaVersion { get; set; } = "1.0";
    public string? CommandId { get; set; }
    /// <summary>
    /// Starts as true, so a response built without touching Ok reports success.
    /// StrategyHostResponse starts as false instead.
    /// </summary>
    public bool Ok { get; set; } = true;
    public JsonElement? Payload { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
}

public class NativeBoundaryHelloPayload {
    public string RuntimeVersion { get; set; } = string.Empty;
    public string PipeProtocolVersion { get; set; } = string.Empty;
    public string ManifestSchemaVersion { get; set; } = string.Empty;
    public string ConfigSchemaDefaultVersion { get; set; } = string.Empty;
    /// <summary>
    /// Initialized to an empty object, so a newly constructed hello payload never has null
    /// Capabilities.
    /// </summary>
    public NativeBoundaryCapabilities Capabilities { get; set; } = new();
}

public class NativeBoundaryHealthSnapshot {
    public string State { get; set; } = "starting";
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// These nullable timestamps and counts stay null until a value is known, and they serialize as
    /// null in that case.
    /// </summary>
    public DateTime? LastLicenseRefreshAtUtc { get; set; }
    public DateTime? LastLicenseSuccessAtUtc { get; set; }
    public DateTime? GraceExpiryUtc { get; set; }
    public int? RemainingGraceMinutes { get; set; }
    public int? LatestRuntimeUpdateVersion { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so a new snapshot can be enumerated directly.
    /// </summary>
    public List<string> LatestMinimumManifestVersions { get; set; } = [];
    public string LicenseRenewalUrlBase { get; set; } = string.Empty;
    public string LicenseUrlFormatVersion { get; set; } = string.Empty;
}

public class NativeBoundaryCapabilities {
    public string NativeBoundaryVersion { get; set; } = string.Empty;
    public string StrategyHostBoundaryVersion { get; set; } = string.Empty;
    public string ManifestSchemaVersion { get; set; } = string.Empty;
    public string ConfigSchemaVersion { get; set; } = string.Empty;
    /// <summary>
    /// Both limits are zero unless a value is assigned.
    /// </summary>
    public int MaxRequestMessageBytes { get; set; }
    public int MaxResponseMessageBytes { get; set; }
}

public class NativeLicenseStatusResponse {
    /// <summary>
    /// A newly built status reports "unavailable" until State is set.
    /// </summary>
    public string State { get; set; } = "unavailable";
    public string Message { get; set; } = string.Empty;
    public bool IsInGracePeriod { get; set; }
    public TimeSpan? RemainingGraceTime { get; set; }
    public bool NeedsHardwareCheck { get; set; }
    public string? LastLicenseError { get; set; }
    public LicenseManifestCheck? ManifestCheck { get; set; }
    /// <summary>
    /// The collection expression creates an empty dictionary, so a new instance needs no null check
    /// before lookup or enumeration.
    /// </summary>
    public Dictionary<string, int> MinimumVersions { get; set; } = [];
}

public class ActivateLicenseRequest {
    public string ActivationToken { get; set; } = string.Empty;
}

/// <summary>
/// Has the same members and defaults as NativeLicenseStatusResponse, but it is a separate type with
/// its own entry in the serializer context.
/// </summary>
public class RefreshLicenseResponse {
    public string State { get; set; } = "unavailable";
    public string Message { get; set; } = string.Empty;
    public bool IsInGracePeriod { get; set; }
    public TimeSpan? RemainingGraceTime { get; set; }
    public bool NeedsHardwareCheck { get; set; }
    public string? LastLicenseError { get; set; }
    public LicenseManifestCheck? ManifestCheck { get; set; }
    public Dictionary<string, int> MinimumVersions { get; set; } = [];
}

public class DeactivateLicenseRequest {
    /// <summary>
    /// Nullable with no initializer, so an omitted message deserializes to null.
    /// </summary>
    public string? Message { get; set; }
}

// ==========================================================
// Strategy Host Protocol (welvoro-strategy-host-v1) Typed Payloads
// ==========================================================
public class StrategyHostRequest {
    public string SchemaVersion { get; set; } = "2.0";
    public string? CommandId { get; set; }
    /// <summary>
    /// A request created without setting Method asks for "status.get".
    /// </summary>
    public string Method { get; set; } = "status.get";
    public string? RuntimeToken { get; set; }
    /// <summary>
    /// Raw JSON body for the method, with the same null handling as the native request's Payload.
    /// </summary>
    public JsonElement? Payload { get; set; }
}

public class StrategyHostResponse {
    public string SchemaVersion { get; set; } = "2.0";
    public string? CommandId { get; set; }
    /// <summary>
    /// A plain bool with no initializer, so it is false until explicitly set to true.
    /// </summary>
    public bool Ok { get; set; }
    public JsonElement? Payload { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
}

public class StrategyHostHelloPayload {
    public string RuntimeVersion { get; set; } = string.Empty;
    public string PipeProtocolVersion { get; set; } = string.Empty;
    /// <summary>
    /// Initialized to an empty object so a newly constructed hello payload has non-null
    /// Capabilities.
    /// </summary>
    public StrategyHostCapabilities Capabilities { get; set; } = new();
}

public class StrategyHostHealthSnapshot {
    public string State { get; set; } = "starting";
    public string Message { get; set; } = string.Empty;
    public bool IsRunning { get; set; }
    /// <summary>
    /// Zero on a new snapshot; it is an int with no initializer.
    /// </summary>
    public int AssignedInstanceCount { get; set; }
    /// <summary>
    /// Null until a value is assigned.
    /// </summary>
    public DateTime? LastSyncAtUtc { get; set; }
}

public class StrategyHostCapabilities {
    public string StrategyHostBoundaryVersion { get; set; } = string.Empty;
    public int MaxRequestMessageBytes { get; set; }
    public int MaxResponseMessageBytes { get; set; }
}

public class StrategyHostStatusSnapshot {
    public string State { get; set; } = "starting";
    public string Message { get; set; } = string.Empty;
    public bool IsRunning { get; set; }
    /// <summary>
    /// Maps string keys to a running flag. It starts empty rather than null.
    /// </summary>
    public Dictionary<string, bool> ActiveInstances { get; set; } = [];
    /// <summary>
    /// False unless set.
    /// </summary>
    public bool IsMaintenanceMode { get; set; }
}

// ==========================================================
// Unified P0 Source Generation Context
// ==========================================================
[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true,
    UseStringEnumConverter = true)]
// Native Boundary P0 Types
[System.Text.Json.Serialization.JsonSerializable(typeof(NativeBoundaryRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(NativeBoundaryResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(NativeBoundaryHelloPayload))]
[System.Text.Json.Serialization.JsonSerializable(typeof(NativeBoundaryHealthSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(NativeBoundaryCapabilities))]
[System.Text.Json.Serialization.JsonSerializable(typeof(NativeLicenseStatusResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ActivateLicenseRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RefreshLicenseResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DeactivateLicenseRequest))]
// Strategy Host Boundary P0 Types
[System.Text.Json.Serialization.JsonSerializable(typeof(StrategyHostRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(StrategyHostResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(StrategyHostHelloPayload))]
[System.Text.Json.Serialization.JsonSerializable(typeof(StrategyHostHealthSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(StrategyHostCapabilities))]
[System.Text.Json.Serialization.JsonSerializable(typeof(StrategyHostStatusSnapshot))]
public partial class NativeBoundaryJsonSerializerContext : System.Text.Json.Serialization.JsonSerializerContext {
}
