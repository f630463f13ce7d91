#pragma warning disable
namespace WELVORO.Core.LiveBroker
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Globalization;
    using global::System.IO;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Nodes;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public partial class LiveBrokerJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void LiveBrokerMarketDataRouteSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::WELVORO.Core.LiveBroker.LiveBrokerMarketDataRoute? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            string? typedValue34 = value.ExecutionSymbol;
            if (typedValue34 is not null)
            {
                writer.WriteString(cvm, typedValue34);
            }
            writer.WriteNumber(cvn, value.ExecutionConid);
            string? typedValue35 = value.DataSymbol;
            if (typedValue35 is not null)
            {
                writer.WriteString(cvo, typedValue35);
            }
            writer.WriteNumber(cvp, value.DataConid);
            writer.WritePropertyName(cvq);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.AssetClass, AssetClass);
            string? typedValue39 = value.Currency;
            if (typedValue39 is not null)
            {
                writer.WriteString(cpi, typedValue39);
            }
            string? typedValue36 = value.Source;
            if (typedValue36 is not null)
            {
                writer.WriteString(cpw, typedValue36);
            }
            bool typedValue38 = value.UsesUnderlying;
            writer.WriteBoolean(cvr, typedValue38);
            string? typedValue37 = value.Provenance;
            if (typedValue37 is not null)
            {
                writer.WriteString(cvs, typedValue37);
            }
            string? typedValue41 = value.ExecutionSecurityType;
            if (typedValue41 is not null)
            {
                writer.WriteString(cvt, typedValue41);
            }
            string? typedValue42 = value.DataSecurityType;
            if (typedValue42 is not null)
            {
                writer.WriteString(cvu, typedValue42);
            }
            decimal? typedValue40 = value.PriceMagnifier;
            if (typedValue40 is not null)
            {
                writer.WritePropertyName(cvv);
                global::System.Text.Json.JsonSerializer.Serialize(writer, typedValue40, NullableDecimal);
            }
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LiveBrokerMarketDataRouteCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "ExecutionSymbol",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "ExecutionConid",
                ParameterType = typeof(long),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "DataSymbol",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "DataConid",
                ParameterType = typeof(long),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "AssetClass",
                ParameterType = typeof(global::WELVORO.Core.Models.AssetClass),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Source",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Provenance",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "UsesUnderlying",
                ParameterType = typeof(bool),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Currency",
                ParameterType = typeof(string),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "ExecutionSecurityType",
                ParameterType = typeof(string),
                Position = 9,
                HasDefaultValue = default,
                    DefaultValue = default,
                    IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "DataSecurityType",
                ParameterType = typeof(string),
                Position = 10,
                HasDefaultValue = default,
                    DefaultValue = default,
                    IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "PriceMagnifier",
                ParameterType = typeof(decimal?),
                Position = 11,
                HasDefaultValue = default,
                    DefaultValue = default,
                    IsNullable = true,
                IsMemberInitializer = true
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::WELVORO.Core.LiveBroker.LiveBrokerMinuteBar> LiveBrokerMinuteBar
        {
            get => cld ?? (cld = (JsonTypeInfo<global::WELVORO.Core.LiveBroker.LiveBrokerMinuteBar>)Options.GetTypeInfo(typeof(global::WELVORO.Core.LiveBroker.LiveBrokerMinuteBar)));
        }

        private JsonTypeInfo<global::WELVORO.Core.LiveBroker.LiveBrokerMinuteBar> Create_LiveBrokerMinuteBar(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::WELVORO.Core.LiveBroker.LiveBrokerMinuteBar>(options, out JsonTypeInfo<global::WELVORO.Core.LiveBroker.LiveBrokerMinuteBar> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::WELVORO.Core.LiveBroker.LiveBrokerMinuteBar> objectInfo = new JsonObjectInfoValues<global::WELVORO.Core.LiveBroker.LiveBrokerMinuteBar>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::WELVORO.Core.LiveBroker.LiveBrokerMinuteBar((double)args[0], (double)args[1], (double)args[2], (double)args[3], (double)args[4], (decimal)args[5], (long)args[6], (string)args[7]),
                    PropertyMetadataInitializer = _ => LiveBrokerMinuteBarPropInit(options),
                    ConstructorParameterMetadataInitializer = LiveBrokerMinuteBarCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::WELVORO.Core.LiveBroker.LiveBrokerMinuteBar).GetConstructor(global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, [typeof(double), typeof(double), typeof(double), typeof(double), typeof(double), typeof(decimal), typeof(long), typeof(string)], null),
                    SerializeHandler = LiveBrokerMinuteBarSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::WELVORO.Core.LiveBroker.LiveBrokerMinuteBar>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
