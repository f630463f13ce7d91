/*
 * Supplies System.Text.Json metadata and a direct writer for two shapes used with expired-contract
 * history: a request holding an account id and a list of needs, and a gap record holding a
 * contract, a resolution, a UTC from/until range and a reason. The public property resolves the
 * request's type info through Options on first use and caches it in a field. The Create method
 * builds the object info from a creation delegate, constructor-parameter metadata and a property
 * initializer, unless a converter registered at runtime claims the type. The gap serializer writes
 * an object straight to a Utf8JsonWriter, using property names held in fields of this context.
 */
using WELVORO.Core.Models;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace WELVORO.Core.LiveBroker
{
    public partial class LiveBrokerJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// The first read asks Options for the type info and stores it in ckd, so later reads skip
        /// the lookup. The cast relies on the resolver returning the generic typed instance for
        /// this exact type.
        /// </summary>
        public JsonTypeInfo<LiveBrokerExpiredContractHistoryRequest> LiveBrokerExpiredContractHistoryRequest => ckd ??= (JsonTypeInfo<LiveBrokerExpiredContractHistoryRequest>)Options.GetTypeInfo(typeof(LiveBrokerExpiredContractHistoryRequest));
        private JsonTypeInfo<LiveBrokerExpiredContractHistoryRequest> Create_LiveBrokerExpiredContractHistoryRequest(JsonSerializerOptions options)
        {
            // When the options hold a runtime converter for this type, the helper returns type
            // info built around that converter and the object metadata below is never built.
            // OriginatingResolver is still set on either path.
            if (!TryGetTypeInfoForRuntimeCustomConverter<LiveBrokerExpiredContractHistoryRequest>(options, out JsonTypeInfo<LiveBrokerExpiredContractHistoryRequest> jsonTypeInfo))
            {
                // With ObjectCreator null, deserialization takes the parameterized route: member
                // values are gathered into args by parameter position and then set through an
                // object initializer. Index 0 must be the account id and index 1 the needs list,
                // so the parameter metadata must keep that order.
                JsonObjectInfoValues<LiveBrokerExpiredContractHistoryRequest> objectInfo = new JsonObjectInfoValues<LiveBrokerExpiredContractHistoryRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new LiveBrokerExpiredContractHistoryRequest { AccountId = (string)args[0], Needs = (List<LiveBrokerExpiredContractNeedDto>)args[1] },
                    PropertyMetadataInitializer = _ => LiveBrokerExpiredContractHistoryRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = LiveBrokerExpiredContractHistoryRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(LiveBrokerExpiredContractHistoryRequest).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null),
                    SerializeHandler = LiveBrokerExpiredContractHistoryRequestSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<LiveBrokerExpiredContractHistoryRequest>(options, objectInfo);
                // A null NumberHandling sets no override for this type, so number handling comes
                // from the options.
                jsonTypeInfo.NumberHandling = null;
            }
            // Tags the info with this context as its source, so the options can tell it came from
            // this resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds exactly two entries: index 0 is accountId and index 1 is needs. PropertyName is
        /// given in camelCase and JsonPropertyName is null, so these are the names used on the
        /// wire.
        /// </summary>
        private static JsonPropertyInfo[] LiveBrokerExpiredContractHistoryRequestPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
            JsonPropertyInfoValues<string?> info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LiveBrokerExpiredContractHistoryRequest),
                Converter = null,
                Getter = static obj => ((LiveBrokerExpiredContractHistoryRequest)obj).AccountId,
                Setter = static (obj, value) => ((LiveBrokerExpiredContractHistoryRequest)obj).AccountId = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "accountId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LiveBrokerExpiredContractHistoryRequest).GetProperty("AccountId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, typeof(string), new Type[]{}, null)
            };
            // The property info is typed as string even though the values are typed string?; the
            // nullable annotation does not change the runtime type.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            JsonPropertyInfoValues<List<LiveBrokerExpiredContractNeedDto>?> info1 = new JsonPropertyInfoValues<List<LiveBrokerExpiredContractNeedDto>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LiveBrokerExpiredContractHistoryRequest),
                Converter = null,
                Getter = static obj => ((LiveBrokerExpiredContractHistoryRequest)obj).Needs,
                Setter = static (obj, value) => ((LiveBrokerExpiredContractHistoryRequest)obj).Needs = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "needs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LiveBrokerExpiredContractHistoryRequest).GetProperty("Needs", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, typeof(List<LiveBrokerExpiredContractNeedDto>), new Type[]{}, null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<List<LiveBrokerExpiredContractNeedDto>>(options, info1);
            return properties;
        }
        /// <summary>
        /// Lists five init-member parameters in positions 0 to 4 for the gap record. Their names
        /// match the camelCase property names below, which lets incoming JSON members be paired
        /// with slots in the args array. The two DateTime entries are marked not nullable because
        /// DateTime is a value type.
        /// </summary>
        private static JsonParameterInfoValues[] LiveBrokerExpiredContractGapDtoCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "contract",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "resolution",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "fromUtc",
                ParameterType = typeof(DateTime),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "untilUtc",
                ParameterType = typeof(DateTime),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "reason",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true
            }
        };
        /// <summary>
        /// Declares the five gap members in the same order as the parameter list: contract,
        /// resolution, fromUtc, untilUtc, reason. Renaming one side without the other would break
        /// how JSON members bind to parameters.
        /// </summary>
        private static JsonPropertyInfo[] LiveBrokerExpiredContractGapDtoPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[5];
            JsonPropertyInfoValues<string?> info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LiveBrokerExpiredContractGapDto),
                Converter = null,
                Getter = static obj => ((LiveBrokerExpiredContractGapDto)obj).Contract,
                Setter = static (obj, value) => ((LiveBrokerExpiredContractGapDto)obj).Contract = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "contract",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LiveBrokerExpiredContractGapDto).GetProperty("Contract", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, typeof(string), Type.EmptyTypes, null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            JsonPropertyInfoValues<string?> info1 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LiveBrokerExpiredContractGapDto),
                Converter = null,
                Getter = static obj => ((LiveBrokerExpiredContractGapDto)obj).Resolution,
                Setter = static (obj, value) => ((LiveBrokerExpiredContractGapDto)obj).Resolution = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "resolution",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LiveBrokerExpiredContractGapDto).GetProperty("Resolution", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, typeof(string), Type.EmptyTypes, null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // No converter is set on this entry, so reading fromUtc uses the DateTime converter
            // that the options supply.
            JsonPropertyInfoValues<DateTime> info2 = new JsonPropertyInfoValues<DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LiveBrokerExpiredContractGapDto),
                Converter = null,
                Getter = static obj => ((LiveBrokerExpiredContractGapDto)obj).FromUtc,
                Setter = static (obj, value) => ((LiveBrokerExpiredContractGapDto)obj).FromUtc = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "fromUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LiveBrokerExpiredContractGapDto).GetProperty("FromUtc", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, typeof(DateTime), Type.EmptyTypes, null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<DateTime>(options, info2);
            // untilUtc gets the same treatment as fromUtc. Nothing here checks that it is later
            // than fromUtc.
            JsonPropertyInfoValues<DateTime> info3 = new JsonPropertyInfoValues<DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LiveBrokerExpiredContractGapDto),
                Converter = null,
                Getter = static obj => ((LiveBrokerExpiredContractGapDto)obj).UntilUtc,
                Setter = static (obj, value) => ((LiveBrokerExpiredContractGapDto)obj).UntilUtc = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "untilUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LiveBrokerExpiredContractGapDto).GetProperty("UntilUtc", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, typeof(DateTime), Type.EmptyTypes, null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<DateTime>(options, info3);
            JsonPropertyInfoValues<string?> info4 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LiveBrokerExpiredContractGapDto),
                Converter = null,
                Getter = static obj => ((LiveBrokerExpiredContractGapDto)obj).Reason,
                Setter = static (obj, value) => ((LiveBrokerExpiredContractGapDto)obj).Reason = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "reason",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LiveBrokerExpiredContractGapDto).GetProperty("Reason", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, typeof(string), Type.EmptyTypes, null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            return properties;
        }
        /// <summary>
        /// Writes a gap straight to the writer rather than going through per-property metadata.
        /// Null string members are left out entirely instead of being written as JSON null, while
        /// both DateTime members are always written. Example: Contract "A", Resolution null and
        /// Reason null produce an object with only contract, fromUtc and untilUtc.
        /// </summary>
        private void LiveBrokerExpiredContractGapDtoSerializeHandler(Utf8JsonWriter writer, LiveBrokerExpiredContractGapDto? value)
        {
            // A null gap becomes a single JSON null token, and no object is opened.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // Each string is read into a local once and written only when it is non-null. The
            // property name comes from the value held in ctj.
            string? contract = value.Contract;
            if (contract != null)
            {
                writer.WriteString(ctj, contract);
            }
            string? resolution = value.Resolution;
            if (resolution != null)
            {
                writer.WriteString(ctk, resolution);
            }
            // The DateTime overload writes ISO 8601 text. A value of Utc kind ends in Z, while a
            // value of Unspecified kind carries no offset, so the text depends on the Kind the
            // caller set.
            writer.WriteString(csv, value.FromUtc);
            writer.WriteString(ctn, value.UntilUtc);
            string? reason = value.Reason;
            if (reason != null)
            {
                writer.WriteString(cto, reason);
            }
            // Closes the object opened above. Every early exit before this point has to avoid
            // leaving an object open on the writer.
            writer.WriteEndObject();
        }
    }
}
