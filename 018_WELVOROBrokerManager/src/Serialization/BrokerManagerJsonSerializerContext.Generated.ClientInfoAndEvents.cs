/*
 * Supplies System.Text.Json metadata and a direct writer for RelayMonitorClientInfo, plus cached
 * type metadata for RelayMonitorEventMessage, as one part of the partial
 * BrokerManagerJsonSerializerContext. For RelayMonitorClientInfo, the property initializer builds
 * ten JsonPropertyInfo entries. Their getters read the model, and their setters throw because
 * every property is init-only. The constructor parameter list then marks the same ten names as
 * member initializers, so values read from JSON are applied when the object is created rather than
 * through those setters. The serialize handler writes the same ten values straight to a
 * Utf8JsonWriter using the PropName_ fields and hands the lease list to its own handler.
 * RelayMonitorEventMessage metadata is fetched through Options on first access and kept in a
 * field, and Create_RelayMonitorEventMessage builds it unless a runtime custom converter applies.
 */
#pragma warning disable CS1591
#nullable enable annotations
#nullable disable warnings
#pragma warning restore warnings
#pragma warning restore CS1591

namespace WELVORO.BrokerManager.Serialization
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Reflection;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::WELVORO.BrokerManager.Models;
    using global::WELVORO.BrokerManager.Services;

    public partial class BrokerManagerJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Called with the active options and returns one entry per public property of
        /// RelayMonitorClientInfo, from ConnectionId at index 0 to MessagesPerSecond at index 9;
        /// the same order and indexes appear as Position values in
        /// RelayMonitorClientInfoCtorParamInit.
        /// </summary>
        private static JsonPropertyInfo[] RelayMonitorClientInfoPropInit(JsonSerializerOptions options)
        {
            // Sized for exactly ten properties; adding a property to the model means growing this
            // array and adding a matching entry and constructor parameter, otherwise the extra
            // index falls outside the array.
            var properties = new JsonPropertyInfo[10];
            // Each entry pairs a static getter that casts the boxed object back to
            // RelayMonitorClientInfo with a setter that always throws, because an init-only
            // property cannot be assigned after construction; incoming values travel through the
            // constructor parameter metadata instead.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo),
                Converter = null,
                Getter = static obj => ((global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo)obj).ConnectionId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Init-only properties cannot be set by the serializer."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ConnectionId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo).GetProperty("ConnectionId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
            };
            // Converter is null, so CreatePropertyInfo picks the converter for string from the
            // options.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Marks ConnectionId as required, so deserializing a JSON object that lacks this key
            // fails with a JsonException; the nine other properties have no such flag and may be
            // absent.
            properties[0].IsRequired = true;
            // Declares that the getter and setter do not accept null; these flags only change
            // behaviour when the options are set to respect nullable annotations, in which case a
            // null ConnectionId is rejected on write and on read.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // DateTime is a value type, so no nullability flags follow; the converter comes from
            // the options because Converter is null.
            var info1 = new JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo),
                Converter = null,
                Getter = static obj => ((global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo)obj).ConnectedAtUtc,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Init-only properties cannot be set by the serializer."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ConnectedAtUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo).GetProperty("ConnectedAtUtc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
            };
            // Not required, so JSON without ConnectedAtUtc still deserializes, leaving whatever
            // value the model gives it when it is not initialized.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info1);

            // The list's element type RelayMonitorLeaseInfo gets its own metadata, which the
            // collection converter resolves through the options when Leases is read or written.
            var info2 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo),
                Converter = null,
                Getter = static obj => ((global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo)obj).Leases,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Init-only properties cannot be set by the serializer."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Leases",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo).GetProperty("Leases", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
            };
            // Leases is not required, so it may be missing from JSON, but the next two flags
            // declare that the list itself is not null.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo>>(options, info2);
            // As with ConnectionId, these nullability flags only take effect when the options
            // respect nullable annotations.
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            // SymbolSubscriptions and the next three counters are int properties with identical
            // settings; an int outside the Int32 range in JSON fails to read.
            var info3 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo),
                Converter = null,
                Getter = static obj => ((global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo)obj).SymbolSubscriptions,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Init-only properties cannot be set by the serializer."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SymbolSubscriptions",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo).GetProperty("SymbolSubscriptions", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
            };
            // Index 3; int properties need no nullability flags.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<int>(options, info3);

            var info4 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo),
                Converter = null,
                Getter = static obj => ((global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo)obj).MinuteBarSubscriptions,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Init-only properties cannot be set by the serializer."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MinuteBarSubscriptions",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo).GetProperty("MinuteBarSubscriptions", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
            };
            // Index 4, following the same pattern as index 3.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<int>(options, info4);

            var info5 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo),
                Converter = null,
                Getter = static obj => ((global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo)obj).PendingRequests,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Init-only properties cannot be set by the serializer."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PendingRequests",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo).GetProperty("PendingRequests", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
            };
            // Index 5.
            properties[5] = JsonMetadataServices.CreatePropertyInfo<int>(options, info5);

            var info6 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo),
                Converter = null,
                Getter = static obj => ((global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo)obj).QueueDepth,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Init-only properties cannot be set by the serializer."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "QueueDepth",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo).GetProperty("QueueDepth", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
            };
            // Index 6, the last of the four int counters.
            properties[6] = JsonMetadataServices.CreatePropertyInfo<int>(options, info6);

            // MessagesReceived and MessagesSent are long, so values beyond the Int32 range
            // round-trip without loss.
            var info7 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo),
                Converter = null,
                Getter = static obj => ((global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo)obj).MessagesReceived,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Init-only properties cannot be set by the serializer."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MessagesReceived",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo).GetProperty("MessagesReceived", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
            };
            // Index 7.
            properties[7] = JsonMetadataServices.CreatePropertyInfo<long>(options, info7);

            var info8 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo),
                Converter = null,
                Getter = static obj => ((global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo)obj).MessagesSent,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Init-only properties cannot be set by the serializer."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MessagesSent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo).GetProperty("MessagesSent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
            };
            // Index 8.
            properties[8] = JsonMetadataServices.CreatePropertyInfo<long>(options, info8);

            // MessagesPerSecond is a double; NumberHandling is null, so the options decide whether
            // quoted numbers or named floating values are accepted.
            var info9 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo),
                Converter = null,
                Getter = static obj => ((global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo)obj).MessagesPerSecond,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Init-only properties cannot be set by the serializer."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MessagesPerSecond",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo).GetProperty("MessagesPerSecond", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
            };
            // Index 9 fills the final slot of the ten-element array.
            properties[9] = JsonMetadataServices.CreatePropertyInfo<double>(options, info9);

            // Returned to the serializer, which calls this initializer only when the property list
            // is first needed.
            return properties;
        }

        /// <summary>
        /// Writes the object directly, without walking the property metadata, and keeps the same
        /// property order as the metadata array; the SerializeHandler in a type-info builder points
        /// at a method of this shape, and the serializer uses it when the options allow that direct
        /// path.
        /// </summary>
        private void RelayMonitorClientInfoSerializeHandler(Utf8JsonWriter writer, global::WELVORO.BrokerManager.Services.RelayMonitorClientInfo value)
        {
            // A null instance becomes the JSON literal null instead of an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // Read once into a local, so the null check and the write use the same value.
            string __value_ConnectionId = value.ConnectionId;
            // A null ConnectionId is left out entirely rather than written as null; JSON produced
            // that way has no ConnectionId key, which the required flag on properties[0] rejects
            // on read.
            if (__value_ConnectionId is not null)
            {
                writer.WriteString(PropName_connectionId, __value_ConnectionId);
            }

            // Utf8JsonWriter writes a DateTime as an ISO 8601 round-trip string and keeps its
            // Kind, so an unspecified-kind value gets no offset or Z suffix.
            writer.WriteString(PropName_connectedAtUtc, value.ConnectedAtUtc);

            // Read once into a local so the list is fetched a single time for both the null check
            // and the write.
            IReadOnlyList<global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo> __value_Leases = value.Leases;
            // A null list is skipped, so the key is absent rather than null.
            if (__value_Leases is not null)
            {
                // The property name is written first because the list handler writes only the
                // array value, starting with its opening bracket.
                writer.WritePropertyName(PropName_leases);
                IReadOnlyListRelayMonitorLeaseInfoSerializeHandler(writer, __value_Leases);
            }

            // Value-type counters are written unconditionally, so a zero count still appears, for
            // example as "0".
            writer.WriteNumber(PropName_symbolSubscriptions, value.SymbolSubscriptions);

            writer.WriteNumber(PropName_minuteBarSubscriptions, value.MinuteBarSubscriptions);

            writer.WriteNumber(PropName_pendingRequests, value.PendingRequests);

            writer.WriteNumber(PropName_queueDepth, value.QueueDepth);

            // Longs keep their full range in JSON; a count of 5000000000 is written as the number
            // 5000000000 with no quoting.
            writer.WriteNumber(PropName_messagesReceived, value.MessagesReceived);

            writer.WriteNumber(PropName_messagesSent, value.MessagesSent);

            // A finite value such as 12.5 is written as 12.5; NaN or an infinity makes the writer
            // throw, since JSON has no literal for them.
            writer.WriteNumber(PropName_messagesPerSecond, value.MessagesPerSecond);

            // Closes the object opened above; every path after the null check reaches this line
            // exactly once.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes how values read from JSON reach the model: all ten names are member
        /// initializers, so the serializer assigns them through the init accessors when it creates
        /// the object, not through constructor arguments, and the Position values 0 to 9 match the
        /// indexes in RelayMonitorClientInfoPropInit.
        /// </summary>
        private static JsonParameterInfoValues[] RelayMonitorClientInfoCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Each Name matches a PropertyName in the property array, which is how a JSON
                // value is tied to its slot; HasDefaultValue is false throughout, and IsNullable
                // is false even for the string and list entries.
                Name = "ConnectionId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "ConnectedAtUtc",
                ParameterType = typeof(global::System.DateTime),
                Position = 1,
                HasDefaultValue = false,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Leases",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::WELVORO.BrokerManager.Services.RelayMonitorLeaseInfo>),
                Position = 2,
                HasDefaultValue = false,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "SymbolSubscriptions",
                ParameterType = typeof(int),
                Position = 3,
                HasDefaultValue = false,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "MinuteBarSubscriptions",
                ParameterType = typeof(int),
                Position = 4,
                HasDefaultValue = false,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "PendingRequests",
                ParameterType = typeof(int),
                Position = 5,
                HasDefaultValue = false,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "QueueDepth",
                ParameterType = typeof(int),
                Position = 6,
                HasDefaultValue = false,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "MessagesReceived",
                ParameterType = typeof(long),
                Position = 7,
                HasDefaultValue = false,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "MessagesSent",
                ParameterType = typeof(long),
                Position = 8,
                HasDefaultValue = false,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "MessagesPerSecond",
                ParameterType = typeof(double),
                Position = 9,
                HasDefaultValue = false,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> instance for <see cref="global::WELVORO.BrokerManager.Services.RelayMonitorEventMessage"/>.
        /// </summary>
        public JsonTypeInfo<global::WELVORO.BrokerManager.Services.RelayMonitorEventMessage> RelayMonitorEventMessage
        {
            // The first access calls Options.GetTypeInfo, which asks the resolvers for metadata;
            // for this context that leads to Create_RelayMonitorEventMessage. The result is cast
            // to the generic type and stored by ??=, so later reads skip the lookup.
            get => _RelayMonitorEventMessage ??= (JsonTypeInfo<global::WELVORO.BrokerManager.Services.RelayMonitorEventMessage>)Options.GetTypeInfo(typeof(global::WELVORO.BrokerManager.Services.RelayMonitorEventMessage));
        }

        /// <summary>
        /// Builds the metadata for RelayMonitorEventMessage against the given options; the getter
        /// above reaches it through Options.GetTypeInfo.
        /// </summary>
        private JsonTypeInfo<global::WELVORO.BrokerManager.Services.RelayMonitorEventMessage> Create_RelayMonitorEventMessage(JsonSerializerOptions options)
        {
            // If the options carry a converter for this type that was added at runtime, the helper
            // returns metadata built around that converter and the block below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::WELVORO.BrokerManager.Services.RelayMonitorEventMessage>(options, out JsonTypeInfo<global::WELVORO.BrokerManager.Services.RelayMonitorEventMessage> jsonTypeInfo))
            {
                // Both creators are null, so this metadata has no way to construct an instance,
                // and reading this type through it is not supported; writing goes through
                // SerializeHandler.
                JsonObjectInfoValues<global::WELVORO.BrokerManager.Services.RelayMonitorEventMessage> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RelayMonitorEventMessagePropInit(options),
                    ConstructorParameterMetadataInitializer = RelayMonitorEventMessageCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::WELVORO.BrokerManager.Services.RelayMonitorEventMessage).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, global::System.Type.EmptyTypes),
                    SerializeHandler = RelayMonitorEventMessageSerializeHandler,
                };

                // Turns the collected values into the object's JsonTypeInfo tied to these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::WELVORO.BrokerManager.Services.RelayMonitorEventMessage>(options, objectInfo);
                // Null leaves number handling to the options rather than overriding it for this
                // type.
                jsonTypeInfo.NumberHandling = null;
                // Records this context as the resolver that produced the metadata, so the options
                // can tell where the type info came from.
                jsonTypeInfo.OriginatingResolver = this;
            }

            // Returns either the converter-based info from the runtime check or the object info
            // built above.
            return jsonTypeInfo;
        }
    }
}
