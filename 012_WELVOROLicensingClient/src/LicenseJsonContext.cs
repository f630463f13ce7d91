using LicenseDenialCodes;
using WELVORO.Execution;
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json.Serialization.Metadata;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace WELVORO.Licensing.Client
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(SignedLicenseEnvelope))]
    [JsonSerializable(typeof(LicenseEntitlementPayload))]
    [JsonSerializable(typeof(LicenseHardwareFingerprint))]
    [JsonSerializable(typeof(NativeMachineFingerprint))]
    [JsonSerializable(typeof(BuildIdentitySnapshot))]
    [JsonSerializable(typeof(LicenseActivationApiRequest))]
    [JsonSerializable(typeof(LicenseRefreshApiRequest))]
    [JsonSerializable(typeof(LicenseDeactivateApiRequest))]
    [JsonSerializable(typeof(LicenseEnvelopeApiResponse))]
    [JsonSerializable(typeof(LicenseUserTradingSettingsRequest))]
    [JsonSerializable(typeof(UserTradingSettingsResponse))]
    [JsonSerializable(typeof(LicenseNoticeStatusApiRequest))]
    [JsonSerializable(typeof(LicenseNoticeAcceptApiRequest))]
    [JsonSerializable(typeof(LicenseNoticeStatusApiResponse))]
    [JsonSerializable(typeof(LicenseNoticeAcceptApiResponse))]
    [JsonSerializable(typeof(List<LicenseNoticeQueuedAcceptance>))]
    [JsonSerializable(typeof(List<LicenseIdentity>))]
    [JsonSerializable(typeof(NativeLicenseProofPayload))]
    [System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.37416")]
    internal partial class LicenseJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<bool> _Boolean;
        private JsonTypeInfo<bool?> _NullableBoolean;
        private JsonTypeInfo<UserTradingSettingsResponse> _UserTradingSettingsResponse;
        private JsonTypeInfo<LicenseIdentity> _BrowserLicenseInstallation;
        private JsonTypeInfo<BuildIdentitySnapshot> _BuildIdentitySnapshot;
        private JsonTypeInfo<LicenseActivationApiRequest> _LicenseActivationApiRequest;
        private JsonTypeInfo<LicenseDeactivateApiRequest> _LicenseDeactivateApiRequest;
        private JsonTypeInfo<LicenseEntitlementPayload> _LicenseEntitlementPayload;
        private JsonTypeInfo<LicenseEnvelopeApiResponse> _LicenseEnvelopeApiResponse;
        private JsonTypeInfo<LicenseHardwareFingerprint> _LicenseHardwareFingerprint;
        private JsonTypeInfo<LicenseNoticeAcceptApiRequest> _LicenseNoticeAcceptApiRequest;
        private JsonTypeInfo<LicenseNoticeAcceptApiResponse> _LicenseNoticeAcceptApiResponse;
        private JsonTypeInfo<LicenseNoticeQueuedAcceptance> _LicenseNoticeQueuedAcceptance;
        private JsonTypeInfo<LicenseNoticeSectionApi> _LicenseNoticeSectionApi;
        private JsonTypeInfo<LicenseNoticeStatusApiRequest> _LicenseNoticeStatusApiRequest;
        private JsonTypeInfo<LicenseNoticeStatusApiResponse> _LicenseNoticeStatusApiResponse;
        private JsonTypeInfo<LicenseNoticeSummaryApi> _LicenseNoticeSummaryApi;
        private JsonTypeInfo<LicenseRefreshApiRequest> _LicenseRefreshApiRequest;
        private JsonTypeInfo<LicenseUserTradingSettingsRequest> _LicenseUserTradingSettingsRequest;
        private JsonTypeInfo<NativeLicenseProofPayload> _NativeLicenseProofPayload;
        private JsonTypeInfo<NativeMachineFingerprint> _NativeMachineFingerprint;
        private JsonTypeInfo<SignedLicenseEnvelope> _SignedLicenseEnvelope;
        private JsonTypeInfo<Dictionary<string, bool>> _DictionaryStringBoolean;
        private JsonTypeInfo<Dictionary<string, int>> _DictionaryStringInt32;
        private JsonTypeInfo<List<LicenseIdentity>> _ListBrowserLicenseInstallation;
        private JsonTypeInfo<List<LicenseNoticeQueuedAcceptance>> _ListLicenseNoticeQueuedAcceptance;
        private JsonTypeInfo<List<LicenseNoticeSectionApi>> _ListLicenseNoticeSectionApi;
        private JsonTypeInfo<DateTime> _DateTime;
        private JsonTypeInfo<int> _Int32;
        private JsonTypeInfo<long> _Int64;
        private JsonTypeInfo<long?> _NullableInt64;
        private JsonTypeInfo<string> _String;
        private static readonly JsonSerializerOptions s_defaultOptions = new JsonSerializerOptions() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
        private const System.Reflection.BindingFlags InstanceMemberBindingFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
        private static readonly JsonEncodedText PropName_userId = JsonEncodedText.Encode("userId");
        private static readonly JsonEncodedText PropName_confirmOnLive = JsonEncodedText.Encode("confirmOnLive");
        private static readonly JsonEncodedText PropName_liveConfirmationConfigured = JsonEncodedText.Encode("liveConfirmationConfigured");
        private static readonly JsonEncodedText PropName_authority = JsonEncodedText.Encode("authority");
        private static readonly JsonEncodedText PropName_licenseId = JsonEncodedText.Encode("licenseId");
        private static readonly JsonEncodedText PropName_installationId = JsonEncodedText.Encode("installationId");
        private static readonly JsonEncodedText PropName_productVersion = JsonEncodedText.Encode("productVersion");
        private static readonly JsonEncodedText PropName_buildChannel = JsonEncodedText.Encode("buildChannel");
        private static readonly JsonEncodedText PropName_hostPath = JsonEncodedText.Encode("hostPath");
        private static readonly JsonEncodedText PropName_hostFileHash = JsonEncodedText.Encode("hostFileHash");
        private static readonly JsonEncodedText PropName_managedAssemblyPath = JsonEncodedText.Encode("managedAssemblyPath");
        private static readonly JsonEncodedText PropName_managedAssemblyFileHash = JsonEncodedText.Encode("managedAssemblyFileHash");
        private static readonly JsonEncodedText PropName_dllPath = JsonEncodedText.Encode("dllPath");
        private static readonly JsonEncodedText PropName_dllFileHash = JsonEncodedText.Encode("dllFileHash");
        private static readonly JsonEncodedText PropName_packageManifestHash = JsonEncodedText.Encode("packageManifestHash");
        private static readonly JsonEncodedText PropName_hostSigningThumbprint = JsonEncodedText.Encode("hostSigningThumbprint");
        private static readonly JsonEncodedText PropName_dllSigningThumbprint = JsonEncodedText.Encode("dllSigningThumbprint");
        private static readonly JsonEncodedText PropName_storePackageFamilyName = JsonEncodedText.Encode("storePackageFamilyName");
        private static readonly JsonEncodedText PropName_licenseKey = JsonEncodedText.Encode("licenseKey");
        private static readonly JsonEncodedText PropName_installationName = JsonEncodedText.Encode("installationName");
        private static readonly JsonEncodedText PropName_productId = JsonEncodedText.Encode("productId");
        private static readonly JsonEncodedText PropName_fingerprint = JsonEncodedText.Encode("fingerprint");
        private static readonly JsonEncodedText PropName_buildIdentity = JsonEncodedText.Encode("buildIdentity");
        private static readonly JsonEncodedText PropName_refreshCredential = JsonEncodedText.Encode("refreshCredential");
        private static readonly JsonEncodedText PropName_seatId = JsonEncodedText.Encode("seatId");
        private static readonly JsonEncodedText PropName_edition = JsonEncodedText.Encode("edition");
        private static readonly JsonEncodedText PropName_allowedBuildChannel = JsonEncodedText.Encode("allowedBuildChannel");
        private static readonly JsonEncodedText PropName_minimumVersion = JsonEncodedText.Encode("minimumVersion");
        private static readonly JsonEncodedText PropName_revocationGeneration = JsonEncodedText.Encode("revocationGeneration");
        private static readonly JsonEncodedText PropName_issuedAtUtc = JsonEncodedText.Encode("issuedAtUtc");
        private static readonly JsonEncodedText PropName_notBeforeUtc = JsonEncodedText.Encode("notBeforeUtc");
        private static readonly JsonEncodedText PropName_refreshRequiredAtUtc = JsonEncodedText.Encode("refreshRequiredAtUtc");
        private static readonly JsonEncodedText PropName_expiresAtUtc = JsonEncodedText.Encode("expiresAtUtc");
        private static readonly JsonEncodedText PropName_onlineValidUntilUtc = JsonEncodedText.Encode("onlineValidUntilUtc");
        private static readonly JsonEncodedText PropName_claims = JsonEncodedText.Encode("claims");
        private static readonly JsonEncodedText PropName_limits = JsonEncodedText.Encode("limits");
        private static readonly JsonEncodedText PropName_entitlement = JsonEncodedText.Encode("entitlement");
        private static readonly JsonEncodedText PropName_notice = JsonEncodedText.Encode("notice");
        private static readonly JsonEncodedText PropName_machineGuidHash = JsonEncodedText.Encode("machineGuidHash");
        private static readonly JsonEncodedText PropName_smbiosUuidHash = JsonEncodedText.Encode("smbiosUuidHash");
        private static readonly JsonEncodedText PropName_hardwareProfileHash = JsonEncodedText.Encode("hardwareProfileHash");
        private static readonly JsonEncodedText PropName_systemDriveHash = JsonEncodedText.Encode("systemDriveHash");
        private static readonly JsonEncodedText PropName_requiredMatches = JsonEncodedText.Encode("requiredMatches");
        private static readonly JsonEncodedText PropName_effectiveSmbiosUuidHash = JsonEncodedText.Encode("effectiveSmbiosUuidHash");
        private static readonly JsonEncodedText PropName_version = JsonEncodedText.Encode("version");
        private static readonly JsonEncodedText PropName_sha256 = JsonEncodedText.Encode("sha256");
        private static readonly JsonEncodedText PropName_event = JsonEncodedText.Encode("event");
        private static readonly JsonEncodedText PropName_receiptId = JsonEncodedText.Encode("receiptId");
        private static readonly JsonEncodedText PropName_deviceAtUnixMilliseconds = JsonEncodedText.Encode("deviceAtUnixMilliseconds");
        private static readonly JsonEncodedText PropName_clientVersion = JsonEncodedText.Encode("clientVersion");
        private static readonly JsonEncodedText PropName_recorded = JsonEncodedText.Encode("recorded");
        private static readonly JsonEncodedText PropName_currentAccepted = JsonEncodedText.Encode("currentAccepted");
        private static readonly JsonEncodedText PropName_heading = JsonEncodedText.Encode("heading");
        private static readonly JsonEncodedText PropName_body = JsonEncodedText.Encode("body");
        private static readonly JsonEncodedText PropName_title = JsonEncodedText.Encode("title");
        private static readonly JsonEncodedText PropName_sections = JsonEncodedText.Encode("sections");
        private static readonly JsonEncodedText PropName_acceptanceStatement = JsonEncodedText.Encode("acceptanceStatement");
        private static readonly JsonEncodedText PropName_enforcement = JsonEncodedText.Encode("enforcement");
        private static readonly JsonEncodedText PropName_lastAcceptedVersion = JsonEncodedText.Encode("lastAcceptedVersion");
        private static readonly JsonEncodedText PropName_lastAcceptedAtUnixMilliseconds = JsonEncodedText.Encode("lastAcceptedAtUnixMilliseconds");
        private static readonly JsonEncodedText PropName_viewUrl = JsonEncodedText.Encode("viewUrl");
        private static readonly JsonEncodedText PropName_expectedUserId = JsonEncodedText.Encode("expectedUserId");
        private static readonly JsonEncodedText PropName_issuedAtUtcTicks = JsonEncodedText.Encode("issuedAtUtcTicks");
        private static readonly JsonEncodedText PropName_notBeforeUtcTicks = JsonEncodedText.Encode("notBeforeUtcTicks");
        private static readonly JsonEncodedText PropName_refreshRequiredAtUtcTicks = JsonEncodedText.Encode("refreshRequiredAtUtcTicks");
        private static readonly JsonEncodedText PropName_expiresAtUtcTicks = JsonEncodedText.Encode("expiresAtUtcTicks");
        private static readonly JsonEncodedText PropName_nativeEngineClaim = JsonEncodedText.Encode("nativeEngineClaim");
        private static readonly JsonEncodedText PropName_backtestClaim = JsonEncodedText.Encode("backtestClaim");
        private static readonly JsonEncodedText PropName_optimizationClaim = JsonEncodedText.Encode("optimizationClaim");
        private static readonly JsonEncodedText PropName_portfolioBacktestClaim = JsonEncodedText.Encode("portfolioBacktestClaim");
        private static readonly JsonEncodedText PropName_portfolioOptimizationClaim = JsonEncodedText.Encode("portfolioOptimizationClaim");
        private static readonly JsonEncodedText PropName_offlineExecutionClaim = JsonEncodedText.Encode("offlineExecutionClaim");
        private static readonly JsonEncodedText PropName_liveTradingClaim = JsonEncodedText.Encode("liveTradingClaim");
        private static readonly JsonEncodedText PropName_onlineValidUntilUtcTicks = JsonEncodedText.Encode("onlineValidUntilUtcTicks");
        private static readonly JsonEncodedText PropName_requiredHardwareMatches = JsonEncodedText.Encode("requiredHardwareMatches");
        private static readonly JsonEncodedText PropName_maxConcurrentSessions = JsonEncodedText.Encode("maxConcurrentSessions");
        private static readonly JsonEncodedText PropName_maxOptimizationPopulation = JsonEncodedText.Encode("maxOptimizationPopulation");
        private static readonly JsonEncodedText PropName_expectedHostSignerThumbprint = JsonEncodedText.Encode("expectedHostSignerThumbprint");
        private static readonly JsonEncodedText PropName_expectedDllSignerThumbprint = JsonEncodedText.Encode("expectedDllSignerThumbprint");
        private static readonly JsonEncodedText PropName_expectedHostFileHash = JsonEncodedText.Encode("expectedHostFileHash");
        private static readonly JsonEncodedText PropName_expectedManagedAssemblyFileHash = JsonEncodedText.Encode("expectedManagedAssemblyFileHash");
        private static readonly JsonEncodedText PropName_expectedDllFileHash = JsonEncodedText.Encode("expectedDllFileHash");
        private static readonly JsonEncodedText PropName_expectedPackageManifestHash = JsonEncodedText.Encode("expectedPackageManifestHash");
        private static readonly JsonEncodedText PropName_expectedStorePackageFamilyName = JsonEncodedText.Encode("expectedStorePackageFamilyName");
        private static readonly JsonEncodedText PropName_algorithm = JsonEncodedText.Encode("algorithm");
        private static readonly JsonEncodedText PropName_keyId = JsonEncodedText.Encode("keyId");
        private static readonly JsonEncodedText PropName_payloadBase64 = JsonEncodedText.Encode("payloadBase64");
        private static readonly JsonEncodedText PropName_signatureBase64 = JsonEncodedText.Encode("signatureBase64");
        private static readonly JsonEncodedText PropName_nativeProofAlgorithm = JsonEncodedText.Encode("nativeProofAlgorithm");
        private static readonly JsonEncodedText PropName_nativeProofKeyId = JsonEncodedText.Encode("nativeProofKeyId");
        private static readonly JsonEncodedText PropName_nativeProofPayloadBase64 = JsonEncodedText.Encode("nativeProofPayloadBase64");
        private static readonly JsonEncodedText PropName_nativeProofSignatureBase64 = JsonEncodedText.Encode("nativeProofSignatureBase64");

        public JsonTypeInfo<bool> Boolean => _Boolean ?? (_Boolean = (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool)));

        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<bool?> NullableBoolean => _NullableBoolean ?? (_NullableBoolean = (JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?)));

        private JsonTypeInfo<bool?> Create_NullableBoolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out JsonTypeInfo<bool?> jsonTypeInfo))
            {
                JsonConverter<bool?> converter = JsonMetadataServices.GetNullableConverter<bool>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<UserTradingSettingsResponse> UserTradingSettingsResponse => _UserTradingSettingsResponse ?? (_UserTradingSettingsResponse = (JsonTypeInfo<UserTradingSettingsResponse>)Options.GetTypeInfo(typeof(UserTradingSettingsResponse)));

        private JsonTypeInfo<UserTradingSettingsResponse> Create_UserTradingSettingsResponse(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<UserTradingSettingsResponse>(options, out JsonTypeInfo<UserTradingSettingsResponse> jsonTypeInfo))
            {
                JsonObjectInfoValues<UserTradingSettingsResponse> objectInfo = new JsonObjectInfoValues<UserTradingSettingsResponse>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = (object[] args) => new UserTradingSettingsResponse { UserId = (string)args[0], ConfirmOnLive = (bool)args[1], LiveConfirmationConfigured = (bool)args[2] },
                    PropertyMetadataInitializer = _ => UserTradingSettingsResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = UserTradingSettingsResponseCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(UserTradingSettingsResponse).GetConstructor(InstanceMemberBindingFlags, null, [], null),
                    SerializeHandler = UserTradingSettingsResponseSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<UserTradingSettingsResponse>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] UserTradingSettingsResponsePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(UserTradingSettingsResponse),
                Converter = null,
                Getter = static (obj) => ((UserTradingSettingsResponse)obj).UserId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UserId",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(UserTradingSettingsResponse).GetProperty("UserId", InstanceMemberBindingFlags, null, typeof(string), [], null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(UserTradingSettingsResponse),
                Converter = null,
                Getter = static (obj) => ((UserTradingSettingsResponse)obj).ConfirmOnLive,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ConfirmOnLive",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(UserTradingSettingsResponse).GetProperty("ConfirmOnLive", InstanceMemberBindingFlags, null, typeof(bool), [], null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            var info2 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(UserTradingSettingsResponse),
                Converter = null,
                Getter = static (obj) => ((UserTradingSettingsResponse)obj).LiveConfirmationConfigured,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LiveConfirmationConfigured",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(UserTradingSettingsResponse).GetProperty("LiveConfirmationConfigured", InstanceMemberBindingFlags, null, typeof(bool), [], null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);

            return properties;
        }

        private void UserTradingSettingsResponseSerializeHandler(Utf8JsonWriter writer, UserTradingSettingsResponse value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            string var_UserId = value.UserId;

            if (var_UserId != null)
            {
                writer.WriteString(PropName_userId, var_UserId);
            }

            writer.WriteBoolean(PropName_confirmOnLive, value.ConfirmOnLive);
            writer.WriteBoolean(PropName_liveConfirmationConfigured, value.LiveConfirmationConfigured);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] UserTradingSettingsResponseCtorParamInit() => new JsonParameterInfoValues[3]
        {
            new JsonParameterInfoValues
            {
                Name = "UserId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "ConfirmOnLive",
                ParameterType = typeof(bool),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "LiveConfirmationConfigured",
                ParameterType = typeof(bool),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };

        public JsonTypeInfo<LicenseIdentity> BrowserLicenseInstallation => _BrowserLicenseInstallation ?? (_BrowserLicenseInstallation = (JsonTypeInfo<LicenseIdentity>)Options.GetTypeInfo(typeof(LicenseIdentity)));
    }
}
