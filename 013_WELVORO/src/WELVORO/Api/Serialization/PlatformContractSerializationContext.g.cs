namespace WELVORO.Api.Serialization
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Endpoints.PairedDevicesResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Endpoints.PairingCodeResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Endpoints.PairDeviceRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Endpoints.PairDeviceResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Endpoints.RenameDeviceRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Security.DeviceAccess.PairedDevice))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.IndexUniverseDescription[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.IndexUniverseDescription))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.IndexUniverseMembershipResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Models.DeclaredInstrumentsPreviewErrorResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Engine.IndexUniverseDataset))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Services.RequiredLiveSessionHealthSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Services.RequiredLiveSessionsHealthSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Microsoft.AspNetCore.Mvc.ProblemDetails))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Services.CrashReporting.CrashReportingState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Endpoints.CrashReportingEndpoints.CrashReportingChoice))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Endpoints.CrashReportingEndpoints.UiErrorReport))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::WELVORO.Api.Endpoints.CrashReportingEndpoints.CrashReportAcceptedResponse))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.37416")]
    public partial class PlatformContractJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void WriteScheduleRequest(global::System.Text.Json.Utf8JsonWriter writer, global::WELVORO.Api.Models.BacktestCommissionScheduleRequest value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            string currency = value.Currency;
            if (currency is not null)
            {
                writer.WriteString(enba, currency);
            }
            string version = value.Version;
            if (version is not null)
            {
                writer.WriteString(enbb, version);
            }
            global::System.DateTime effectiveFromUtc = value.EffectiveFromUtc;
            writer.WriteString(EffectiveFromUtcName, effectiveFromUtc);
            writer.WritePropertyName(enbd);
            global::System.DateTime? effectiveToUtc = value.EffectiveToUtc;
            global::System.Text.Json.JsonSerializer.Serialize(writer, effectiveToUtc, NullableDateTime);
            string accumulationPeriod = value.AccumulationPeriod;
            if (accumulationPeriod is not null)
            {
                writer.WriteString(enbe, accumulationPeriod);
            }
            string accumulationTimeZoneId = value.AccumulationTimeZoneId;
            if (accumulationTimeZoneId is not null)
            {
                writer.WriteString(AccumulationTimeZoneIdName, accumulationTimeZoneId);
            }
            string accumulationGroupId = value.AccumulationGroupId;
            writer.WriteString(enbg, accumulationGroupId);
            string accumulationScope = value.AccumulationScope;
            if (accumulationScope is not null)
            {
                writer.WriteString(AccumulationScopeName, accumulationScope);
            }
            string settlementMode = value.SettlementMode;
            if (settlementMode is not null)
            {
                writer.WriteString(enbi, settlementMode);
            }
            string settlementRounding = value.SettlementRounding;
            if (settlementRounding is not null)
            {
                writer.WriteString(EncodedPropertyName042, settlementRounding);
            }
            decimal settlementRoundingIncrement = value.SettlementRoundingIncrement;
            writer.WriteNumber(EncodedPropertyName043, settlementRoundingIncrement);
            string orderAssessmentLifecycle = value.OrderAssessmentLifecycle;
            if (orderAssessmentLifecycle is not null)
            {
                writer.WriteString(enbl, orderAssessmentLifecycle);
            }
            global::System.Collections.Generic.List<global::WELVORO.Api.Models.BacktestCommissionComponentRequest> components = value.Components;
            if (components is not null)
            {
                writer.WritePropertyName(enbm);
                this.WriteBacktestCommissionComponentRequestList(writer, components);
            }
            writer.WriteEndObject();
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] GetConstructorParameterValues()
        {
            global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues paramValues0 = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Currency",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            };
            global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues paramValues1 = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Version",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            };
            global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues paramValues2 = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "EffectiveFromUtc",
                ParameterType = typeof(global::System.DateTime),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            };
            global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues paramValues3 = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "EffectiveToUtc",
                ParameterType = typeof(global::System.DateTime?),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            };
            global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues paramValues4 = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "AccumulationGroupId",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            };
            global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues paramValues5 = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "AccumulationScope",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true,
            };
            global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues paramValues6 = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "AccumulationTimeZoneId",
                ParameterType = typeof(string),
                Position = 6,
                IsNullable = true,
                IsMemberInitializer = true,
            };
            global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues paramValues7 = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "SettlementMode",
                ParameterType = typeof(string),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true,
            };
            global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues paramValues8 = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "SettlementRounding",
                ParameterType = typeof(string),
                Position = 8,
                IsNullable = false,
                IsMemberInitializer = true,
            };
            global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues paramValues9 = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "AccumulationPeriod",
                ParameterType = typeof(string),
                Position = 9,
                IsNullable = false,
                IsMemberInitializer = true,
            };
            global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues paramValues10 = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "SettlementRoundingIncrement",
                ParameterType = typeof(decimal),
                Position = 10,
                IsNullable = false,
                IsMemberInitializer = true,
            };
            global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues paramValues11 = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "OrderAssessmentLifecycle",
                ParameterType = typeof(string),
                Position = 11,
                IsNullable = false,
                IsMemberInitializer = true,
            };
            global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues paramValues12 = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Components",
                ParameterType = typeof(global::System.Collections.Generic.List<global::WELVORO.Api.Models.BacktestCommissionComponentRequest>),
                Position = 12,
                IsNullable = false,
                IsMemberInitializer = true,
            };
            global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] array =
            [
                paramValues0,
                paramValues1,
                paramValues2,
                paramValues3,
                paramValues4,
                paramValues5,
                paramValues6,
                paramValues7,
                paramValues8,
                paramValues9,
                paramValues10,
                paramValues11,
                paramValues12,
            ];
            return array;
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WELVORO.Api.Models.BacktestCommissionTierRequest> CreateCommissionTierTypeInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WELVORO.Api.Models.BacktestCommissionTierRequest> jsonTypeInfo;
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::WELVORO.Api.Models.BacktestCommissionTierRequest> objectInfo =
                new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::WELVORO.Api.Models.BacktestCommissionTierRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (object[] args) => new global::WELVORO.Api.Models.BacktestCommissionTierRequest((decimal)args[0], (decimal)args[1]),
                    PropertyMetadataInitializer = (global::System.Text.Json.Serialization.JsonSerializerContext _) => PlatformContractJsonContext.CreateCommissionTierPropertyInfos(options),
                    ConstructorParameterMetadataInitializer = global::WELVORO.Api.Serialization.PlatformContractJsonContext.GetCommissionTierParameterValues,
                    ConstructorAttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.BacktestCommissionTierRequest).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, [typeof(decimal), typeof(decimal)], null),
                    SerializeHandler = this.WriteBacktestCommissionTierRequest,
                };

            if (!TryGetTypeInfoForRuntimeCustomization<global::WELVORO.Api.Models.BacktestCommissionTierRequest>(options, out jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::WELVORO.Api.Models.BacktestCommissionTierRequest>(options, objectInfo);
            }

            jsonTypeInfo.OriginatingResolver = this;
            jsonTypeInfo.NumberHandling = null;
            jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreateCommissionTierPropertyInfos(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal> notionalInfo = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.Api.Models.BacktestCommissionTierRequest),
                Converter = null,
                Getter = static (object obj) => ((global::WELVORO.Api.Models.BacktestCommissionTierRequest)obj).Notional,
                Setter = static (object obj, decimal value) => ((global::WELVORO.Api.Models.BacktestCommissionTierRequest)obj).Notional = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Notional",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.BacktestCommissionTierRequest).GetProperty("Notional", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(decimal), [], null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, notionalInfo);
            properties[0].IsRequired = true;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal> perMillionInfo = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.Api.Models.BacktestCommissionTierRequest),
                Converter = null,
                Getter = static (object obj) => ((global::WELVORO.Api.Models.BacktestCommissionTierRequest)obj).PerMillion,
                Setter = static (object obj, decimal value) => ((global::WELVORO.Api.Models.BacktestCommissionTierRequest)obj).PerMillion = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PerMillion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.BacktestCommissionTierRequest).GetProperty("PerMillion", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(decimal), [], null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, perMillionInfo);
            properties[1].IsRequired = true;
            return properties;
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WELVORO.Api.Models.BacktestCorporateActionPolicyRequest> CreateCorporateActionPolicyTypeInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WELVORO.Api.Models.BacktestCorporateActionPolicyRequest> jsonTypeInfo;
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::WELVORO.Api.Models.BacktestCorporateActionPolicyRequest> objectInfo =
                new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::WELVORO.Api.Models.BacktestCorporateActionPolicyRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (object[] args) => new global::WELVORO.Api.Models.BacktestCorporateActionPolicyRequest((global::System.Collections.Generic.IReadOnlyDictionary<string, string>)args[0]),
                    PropertyMetadataInitializer = (global::System.Text.Json.Serialization.JsonSerializerContext _) => PlatformContractJsonContext.CreateCorporateActionPolicyPropertyInfos(options),
                    ConstructorParameterMetadataInitializer = global::WELVORO.Api.Serialization.PlatformContractJsonContext.GetParameterInfos,
                    ConstructorAttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.BacktestCorporateActionPolicyRequest).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, [typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, string>)], null),
                    SerializeHandler = this.WriteBacktestPolicyRequest,
                };

            if (!TryGetTypeInfoForRuntimeCustomization<global::WELVORO.Api.Models.BacktestCorporateActionPolicyRequest>(options, out jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::WELVORO.Api.Models.BacktestCorporateActionPolicyRequest>(options, objectInfo);
            }

            jsonTypeInfo.OriginatingResolver = this;
            jsonTypeInfo.NumberHandling = null;
            jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            return jsonTypeInfo;
        }
    }
}
