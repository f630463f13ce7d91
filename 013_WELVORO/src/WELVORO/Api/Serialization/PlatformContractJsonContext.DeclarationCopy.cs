using System.Text.Json.Serialization;
using WELVORO.Api.Endpoints;
using WELVORO.Api.Models;
using WELVORO.Api.Security.DeviceAccess;
using WELVORO.Api.Services;
using WELVORO.Api.Services.CrashReporting;
using WELVORO.Engine;
using Microsoft.AspNetCore.Mvc;

namespace WELVORO.Api.Serialization;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
[JsonSerializable(typeof(PairedDevicesResponse))]
[JsonSerializable(typeof(PairingCodeResponse))]
[JsonSerializable(typeof(PairDeviceRequest))]
[JsonSerializable(typeof(PairDeviceResponse))]
[JsonSerializable(typeof(RenameDeviceRequest))]
[JsonSerializable(typeof(PairedDevice))]
[JsonSerializable(typeof(IndexUniverseDescription[]))]
[JsonSerializable(typeof(IndexUniverseDescription))]
[JsonSerializable(typeof(IndexUniverseMembershipResponse))]
[JsonSerializable(typeof(DeclaredInstrumentsPreviewErrorResponse))]
[JsonSerializable(typeof(IndexUniverseDataset))]
[JsonSerializable(typeof(RequiredLiveSessionHealthSnapshot))]
[JsonSerializable(typeof(RequiredLiveSessionsHealthSnapshot))]
[JsonSerializable(typeof(ProblemDetails))]
// Crash reporting — modèle de données + endpoints.
[JsonSerializable(typeof(CrashReportingState))]
[JsonSerializable(typeof(CrashReportingEndpoints.CrashReportingChoice))]
[JsonSerializable(typeof(CrashReportingEndpoints.UiErrorReport))]
[JsonSerializable(typeof(CrashReportingEndpoints.CrashReportAcceptedResponse))]
public partial class PlatformContractJsonContext : JsonSerializerContext;
