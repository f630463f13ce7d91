#nullable enable

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace WELVORO.BrokerManager.Serialization
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    public partial class BrokerManagerJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] RelayMonitorLeaseInfoPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[8];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo),
                Converter = null,
                Getter = static obj => ((global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo)obj).LeaseId,
                Setter = static (obj, value) => ((global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo)obj).LeaseId = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LeaseId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo).GetProperty("LeaseId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance)!,
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo),
                Converter = null,
                Getter = static obj => ((global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo)obj).SharedKey,
                Setter = static (obj, value) => ((global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo)obj).SharedKey = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SharedKey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo).GetProperty("SharedKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance)!,
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo),
                Converter = null,
                Getter = static obj => ((global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo)obj).ProviderId,
                Setter = static (obj, value) => ((global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo)obj).ProviderId = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ProviderId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo).GetProperty("ProviderId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance)!,
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<long?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo),
                Converter = null,
                Getter = static obj => ((global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo)obj).AccountId,
                Setter = static (obj, value) => ((global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo)obj).AccountId = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "AccountId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo).GetProperty("AccountId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance)!,
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo),
                Converter = null,
                Getter = static obj => ((global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo)obj).IsDemo,
                Setter = static (obj, value) => ((global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo)obj).IsDemo = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsDemo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo).GetProperty("IsDemo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance)!,
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo),
                Converter = null,
                Getter = static obj => ((global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo)obj).MarketDataOnly,
                Setter = static (obj, value) => ((global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo)obj).MarketDataOnly = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "MarketDataOnly",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo).GetProperty("MarketDataOnly", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance)!,
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo),
                Converter = null,
                Getter = static obj => ((global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo)obj).SymbolSubscriptions,
                Setter = static (obj, value) => ((global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo)obj).SymbolSubscriptions = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SymbolSubscriptions",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo).GetProperty("SymbolSubscriptions", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance)!,
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo),
                Converter = null,
                Getter = static obj => ((global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo)obj).MinuteBarSubscriptions,
                Setter = static (obj, value) => ((global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo)obj).MinuteBarSubscriptions = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "MinuteBarSubscriptions",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo).GetProperty("MinuteBarSubscriptions", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance)!,
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

            return properties;
        }

        private void RelayMonitorLeaseInfoSerializeHandler(Utf8JsonWriter writer, global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? __v_LeaseId = value.LeaseId;
            if (__v_LeaseId != null)
            {
                writer.WriteString(PropName_leaseId, __v_LeaseId);
            }

            string? __v_SharedKey = value.SharedKey;
            if (__v_SharedKey != null)
            {
                writer.WriteString(PropName_sharedKey, __v_SharedKey);
            }

            string? __v_ProviderId = value.ProviderId;
            if (__v_ProviderId != null)
            {
                writer.WriteString(PropName_providerId, __v_ProviderId);
            }

            long? __v_AccountId = value.AccountId;
            if (__v_AccountId.HasValue)
            {
                writer.WritePropertyName(PropName_accountId);
                JsonSerializer.Serialize(writer, __v_AccountId, NullableInt64);
            }

            bool? __v_IsDemo = value.IsDemo;
            if (__v_IsDemo.HasValue)
            {
                writer.WritePropertyName(PropName_isDemo);
                JsonSerializer.Serialize(writer, __v_IsDemo, NullableBoolean);
            }

            bool? __v_MarketDataOnly = value.MarketDataOnly;
            if (__v_MarketDataOnly.HasValue)
            {
                writer.WritePropertyName(PropName_marketDataOnly);
                JsonSerializer.Serialize(writer, __v_MarketDataOnly, NullableBoolean);
            }

            writer.WriteNumber(PropName_symbolSubscriptions, value.SymbolSubscriptions);
            writer.WriteNumber(PropName_minuteBarSubscriptions, value.MinuteBarSubscriptions);

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] RelayMonitorLeaseInfoCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "LeaseId",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "SharedKey",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ProviderId",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "AccountId",
                ParameterType = typeof(long?),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "IsDemo",
                ParameterType = typeof(bool?),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "MarketDataOnly",
                ParameterType = typeof(bool?),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "SymbolSubscriptions",
                ParameterType = typeof(int),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "MinuteBarSubscriptions",
                ParameterType = typeof(int),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        public JsonTypeInfo<global::WELVORO.BrokerManager.Services.RelayMonitorMetricsSnapshot> RelayMonitorMetricsSnapshot => _RelayMonitorMetricsSnapshot ??= (JsonTypeInfo<global::WELVORO.BrokerManager.Services.RelayMonitorMetricsSnapshot>)Options.GetTypeInfo(typeof(global::WELVORO.BrokerManager.Services.RelayMonitorMetricsSnapshot));

        private JsonTypeInfo<global::WELVORO.BrokerManager.Services.RelayMonitorMetricsSnapshot> Create_RelayMonitorMetricsSnapshot(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::WELVORO.BrokerManager.Services.RelayMonitorMetricsSnapshot>(options, out JsonTypeInfo<global::WELVORO.BrokerManager.Services.RelayMonitorMetricsSnapshot> jsonTypeInfo))
            {
                var info = new JsonObjectInfoValues<global::WELVORO.BrokerManager.Services.RelayMonitorMetricsSnapshot>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::WELVORO.BrokerManager.Services.RelayMonitorMetricsSnapshot((global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo)args[0], (global::System.Collections.Generic.List<global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo>)args[1]),
                    PropertyMetadataInitializer = _ => RelayMonitorMetricsSnapshotPropInit(options),
                    ConstructorParameterMetadataInitializer = RelayMonitorMetricsSnapshotCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorMetricsSnapshot).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, [typeof(global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo), typeof(global::System.Collections.Generic.List<global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo>)]),
                    SerializeHandler = RelayMonitorMetricsSnapshotSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::WELVORO.BrokerManager.Services.RelayMonitorMetricsSnapshot>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS1591
