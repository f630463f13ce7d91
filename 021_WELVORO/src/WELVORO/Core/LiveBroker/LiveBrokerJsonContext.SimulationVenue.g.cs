global using global::System;
global using global::System.Collections;
global using global::System.Collections.Generic;
global using global::System.IO;
global using global::System.Text.Json;
global using global::System.Text.Json.Serialization;
global using global::System.Text.Json.Serialization.Metadata;
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8604 // Possible null reference argument.

namespace WELVORO.Core.LiveBroker
{
    public partial class LiveBrokerJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        /// <remarks>
        /// <para>If this API is trim or NativeAOT incompatible, the application should use the source generator instead.</para>
        /// </remarks>
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("Trimming", "IL2026:RequiresUnreferencedCode",
            Justification = "The only way this API is used is through the source generator, which is unrestricted by trimming annotations.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode",
            Justification = "The only way this API is used is through the source generator, which is unrestricted by trimming annotations.")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WELVORO.Core.LiveBroker.SimulationInstrumentContract[]> SimulationInstrumentContractArray
        {
            get => cmv ??= (JsonTypeInfo<global::WELVORO.Core.LiveBroker.SimulationInstrumentContract[]>)Options.GetTypeInfo(typeof(global::WELVORO.Core.LiveBroker.SimulationInstrumentContract[]));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WELVORO.Core.LiveBroker.SimulationInstrumentContract[]> Create_SimulationInstrumentContractArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfo<global::WELVORO.Core.LiveBroker.SimulationInstrumentContract[]>(options, out JsonTypeInfo<global::WELVORO.Core.LiveBroker.SimulationInstrumentContract[]> jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::WELVORO.Core.LiveBroker.SimulationInstrumentContract[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = Write_SimulationInstrumentContractArray
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::WELVORO.Core.LiveBroker.SimulationInstrumentContract>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;

            return jsonTypeInfo;
        }

        private void Write_SimulationInstrumentContractArray(global::System.Text.Json.Utf8JsonWriter writer, global::WELVORO.Core.LiveBroker.SimulationInstrumentContract[] value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                Write_SimulationInstrumentContract(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        /// <remarks>
        /// <para>If this API is trim or NativeAOT incompatible, the application should use the source generator instead.</para>
        /// </remarks>
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("Trimming", "IL2026:RequiresUnreferencedCode",
            Justification = "The only way this API is used is through the source generator, which is unrestricted by trimming annotations.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode",
            Justification = "The only way this API is used is through the source generator, which is unrestricted by trimming annotations.")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WELVORO.Core.LiveBroker.SimulationVenueOptions> SimulationVenueOptions
        {
            get => cmw ??= (JsonTypeInfo<global::WELVORO.Core.LiveBroker.SimulationVenueOptions>)Options.GetTypeInfo(typeof(global::WELVORO.Core.LiveBroker.SimulationVenueOptions));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WELVORO.Core.LiveBroker.SimulationVenueOptions> Create_SimulationVenueOptions(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfo(options, out JsonTypeInfo<global::WELVORO.Core.LiveBroker.SimulationVenueOptions> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::WELVORO.Core.LiveBroker.SimulationVenueOptions>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::WELVORO.Core.LiveBroker.SimulationVenueOptions((global::System.Collections.Generic.IEnumerable<WELVORO.Core.LiveBroker.SimulationInstrumentContract>)args[0]),
                    PropertyMetadataInitializer = _ => SimulationVenueOptionsPropInit(options),
                    ConstructorParameterMetadataInitializer = SimulationVenueOptionsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::WELVORO.Core.LiveBroker.SimulationVenueOptions).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, new[] { typeof(System.Collections.Generic.IEnumerable<WELVORO.Core.LiveBroker.SimulationInstrumentContract>) }, modifiers: null),
                    SerializeHandler = Write_SimulationVenueOptions
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] SimulationInstrumentContractCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "SymbolName",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ProfitCurrency",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "UnderlyingSymbol",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "QuantityContract",
                ParameterType = typeof(global::WELVORO.Core.LiveBroker.LiveBrokerQuantityContract),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "PriceContract",
                ParameterType = typeof(global::WELVORO.Core.LiveBroker.LiveBrokerPriceContract),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "PipPosition",
                ParameterType = typeof(int),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "SyntheticBasePrice",
                ParameterType = typeof(decimal),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "SyntheticSpread",
                ParameterType = typeof(decimal),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "SyntheticDriftPerDay",
                ParameterType = typeof(decimal),
                Position = 8,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "SyntheticVolatilityFactor",
                ParameterType = typeof(decimal),
                Position = 9,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "InstrumentClass",
                ParameterType = typeof(global::WELVORO.Core.LiveBroker.SimulationInstrumentClass),
                Position = 10,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "IsCurrencyConversionOnly",
                ParameterType = typeof(bool),
                Position = 11,
                IsNullable = false,
                IsMemberInitializer = true,
            }
        };

        private void Write_SimulationInstrumentContract(global::System.Text.Json.Utf8JsonWriter writer, global::WELVORO.Core.LiveBroker.SimulationInstrumentContract value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string valueInstrumentId = value.InstrumentId;
            if (valueInstrumentId != null)
            {
                writer.WriteString(cym, valueInstrumentId);
            }
            string valueSymbolName = value.SymbolName;
            if (valueSymbolName != null)
            {
                writer.WriteString(cxg, valueSymbolName);
            }
            string valueProfitCurrency = value.ProfitCurrency;
            if (valueProfitCurrency != null)
            {
                writer.WriteString(cyn, valueProfitCurrency);
            }
            global::WELVORO.Core.LiveBroker.LiveBrokerQuantityContract valueQuantityContract = value.QuantityContract;
            if (valueQuantityContract != null)
            {
                writer.WritePropertyName(cyo);
                Write_LiveBrokerQuantityContract(writer, valueQuantityContract);
            }
            global::WELVORO.Core.LiveBroker.LiveBrokerPriceContract valuePriceContract = value.PriceContract;
            if (valuePriceContract != null)
            {
                writer.WritePropertyName(cyp);
                Write_LiveBrokerPriceContract(writer, valuePriceContract);
            }
            int valuePipPosition = value.PipPosition;
            writer.WriteNumber(cyq, valuePipPosition);
            decimal valueSyntheticBasePrice = value.SyntheticBasePrice;
            writer.WriteNumber(cyr, valueSyntheticBasePrice);
            decimal valueSyntheticSpread = value.SyntheticSpread;
            writer.WriteNumber(cys, valueSyntheticSpread);
            decimal valueSyntheticVolatilityFactor = value.SyntheticVolatilityFactor;
            writer.WriteNumber(cyt, valueSyntheticVolatilityFactor);
            decimal valueSyntheticDriftPerDay = value.SyntheticDriftPerDay;
            writer.WriteNumber(cyu, valueSyntheticDriftPerDay);
            global::WELVORO.Core.LiveBroker.SimulationInstrumentClass valueInstrumentClass = value.InstrumentClass;
            writer.WritePropertyName(cyv);
            global::System.Text.Json.JsonSerializer.Serialize(writer, valueInstrumentClass, this.SimulationInstrumentClass);
            bool valueIsCurrencyConversionOnly = value.IsCurrencyConversionOnly;
            writer.WriteBoolean(cyw, valueIsCurrencyConversionOnly);

            writer.WriteEndObject();
        }
    }
}
