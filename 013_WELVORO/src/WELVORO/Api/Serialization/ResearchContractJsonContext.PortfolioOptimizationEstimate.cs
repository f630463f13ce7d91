/*
 * Describes three types to System.Text.Json through a serializer context, so that they can be
 * written and read without reflecting over their members. BacktestCapitalUsageMetrics is written
 * by hand, field by field, to a Utf8JsonWriter, and its 21 deserialization parameters are listed
 * by name and position in the same order. PortfolioOptimizationEstimate gets four property
 * descriptors built from typed getter and setter delegates. PortfolioOptimizationHistoryEntry gets
 * object metadata that builds instances through a 13-argument constructor and writes them with
 * WriteHistoryEntry. The shared pieces are the EncodedPropertyName fields, the NullableDecimal
 * type info and the JsonSerializerOptions passed into each factory.
 */
#nullable disable

namespace WELVORO.Api.Serialization
{
    public partial class ResearchContractJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
            /// <summary>
            /// Writes one BacktestCapitalUsageMetrics as a JSON object in a fixed key order. A null
            /// reference becomes a bare JSON null. Non-null strings and the reasons list are
            /// written only when present, while the three nullable decimals always keep their key
            /// and may carry a null value.
            /// </summary>
            private void SerializeCapitalUsage(global::System.Text.Json.Utf8JsonWriter writer, global::WELVORO.Engine.BacktestCapitalUsageMetrics value)
            {
                // Without this check, reading SchemaVersion below would throw on a null instance,
                // so null is emitted as a value in its own right.
                if (value is null)
                {
                    // The method returns straight after, so no object is started and no matching
                    // WriteEndObject is needed.
                    writer.WriteNullValue();
                    return;
                }

                // Each reference property is read once into a local, so the null test and the
                // value that is written come from the same getter call.
                global::System.String valueObservationContract;
                global::System.String valueReportingCurrency;
                global::System.Collections.Generic.IReadOnlyList<global::System.String> valueIncompleteReasons;

                writer.WriteStartObject();

                // SchemaVersion is written unconditionally and always comes first.
                writer.WriteNumber(EncodedPropertyName136, value.SchemaVersion);
                valueObservationContract = value.ObservationContract;
                // When the string is null the key is left out entirely rather than written as
                // null, so a reader sees the property as absent.
                if (valueObservationContract != null)
                {
                    writer.WriteString(EncodedPropertyName423, valueObservationContract);
                }

                valueReportingCurrency = value.ReportingCurrency;
                if (valueReportingCurrency != null)
                {
                    writer.WriteString(EncodedPropertyName356, valueReportingCurrency);
                }

                // Utf8JsonWriter writes a DateTime value as an ISO 8601 round-trip string, keeping
                // its Kind suffix, for example "2020-01-02T03:04:05Z" for a UTC value.
                writer.WriteString(EncodedPropertyName424, value.StartUtc);
                writer.WriteString(EncodedPropertyName425, value.EndUtc);
                // Decimals go through WriteNumber, which writes the exact decimal digits with no
                // binary rounding, so 1.10m stays 1.10 in the output.
                writer.WriteNumber(EncodedPropertyName426, value.DurationSeconds);
                writer.WriteNumber(EncodedPropertyName427, value.NetProfitMoney);
                // The key is written first and the value is then handed to the NullableDecimal
                // type info, which writes a number when set and a literal null when not. An
                // AnnualisedNetProfitMoney with no value therefore comes out as the key followed
                // by null.
                writer.WritePropertyName(EncodedPropertyName428);
                global::System.Text.Json.JsonSerializer.Serialize(writer, value.AnnualisedNetProfitMoney, this.NullableDecimal);
                // The drawdown block writes an amount, then a timestamp and equity pair for the
                // peak, then a pair for the trough, in that fixed order.
                writer.WriteNumber(EncodedPropertyName429, value.MaxEquityDrawdownMoney);
                writer.WriteString(EncodedPropertyName430, value.MaxDrawdownPeakUtc);
                writer.WriteNumber(EncodedPropertyName431, value.MaxDrawdownPeakEquity);
                writer.WriteString(EncodedPropertyName432, value.MaxDrawdownTroughUtc);
                writer.WriteNumber(EncodedPropertyName433, value.MaxDrawdownTroughEquity);
                // The margin fields follow: the peak amount, its timestamp and the accumulated
                // time integral.
                writer.WriteNumber(EncodedPropertyName434, value.PeakUsedMarginMoney);
                writer.WriteString(EncodedPropertyName435, value.PeakMarginUtc);
                writer.WriteNumber(EncodedPropertyName436, value.MarginTimeIntegralMoneySeconds);
                // This value and the next ratio use the same key-then-nullable pattern as the
                // annualised profit above, so both keys are always present.
                writer.WritePropertyName(EncodedPropertyName437);
                global::System.Text.Json.JsonSerializer.Serialize(writer, value.TimeWeightedAverageUsedMarginMoney, this.NullableDecimal);
                writer.WritePropertyName(EncodedPropertyName438);
                global::System.Text.Json.JsonSerializer.Serialize(writer, value.AnnualisedProfitToMaxDrawdownRatio, this.NullableDecimal);
                // The completeness flag is written even when the reasons list that follows is
                // omitted.
                writer.WriteBoolean(EncodedPropertyName439, value.MeasurementComplete);
                valueIncompleteReasons = value.IncompleteReasons;
                // A null list omits the key. A non-null list, even an empty one, is written
                // through WriteListString after its key.
                if (valueIncompleteReasons != null)
                {
                    writer.WritePropertyName(EncodedPropertyName440);
                    this.WriteListString(writer, valueIncompleteReasons);
                }

                // The last field. Readers that depend on key order should expect it after the
                // reasons list when the list is present, and after MeasurementComplete when it is
                // not.
                writer.WriteBoolean(EncodedPropertyName441, value.RequestedIntervalComplete);

                // Closes the object opened above. Each exit path after WriteStartObject has to
                // reach this call, or the writer is left inside an unclosed object.
                writer.WriteEndObject();
            }

        /// <summary>
        /// Lists the 21 deserialization parameters of BacktestCapitalUsageMetrics with Position 0
        /// through 20, in the same order the serializer above writes the keys. Every entry sets
        /// IsMemberInitializer, so each value is treated as a member initializer rather than an
        /// argument to a constructor.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CreateCapitalUsageConstructorParameters()
        {
            return new[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    // Name has to match the property name exactly, because incoming JSON keys are
                    // matched against it to decide which slot a value fills.
                    Name = "SchemaVersion",
                    ParameterType = typeof(global::System.Int32),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    // The string and list entries are marked non-nullable, even though the
                    // serializer above omits them when they are null.
                    Name = "ObservationContract",
                    ParameterType = typeof(global::System.String),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "ReportingCurrency",
                    ParameterType = typeof(global::System.String),
                    Position = 2,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "StartUtc",
                    ParameterType = typeof(global::System.DateTime),
                    Position = 3,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "EndUtc",
                    ParameterType = typeof(global::System.DateTime),
                    Position = 4,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "DurationSeconds",
                    ParameterType = typeof(global::System.Decimal),
                    Position = 5,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "NetProfitMoney",
                    ParameterType = typeof(global::System.Decimal),
                    Position = 6,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    // Only the three Decimal? entries, at positions 7, 16 and 17, carry IsNullable
                    // = true, which matches the three keys the serializer writes as a possible
                    // JSON null.
                    Name = "AnnualisedNetProfitMoney",
                    ParameterType = typeof(global::System.Decimal?),
                    Position = 7,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "MaxEquityDrawdownMoney",
                    ParameterType = typeof(global::System.Decimal),
                    Position = 8,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "MaxDrawdownPeakUtc",
                    ParameterType = typeof(global::System.DateTime),
                    Position = 9,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "MaxDrawdownPeakEquity",
                    ParameterType = typeof(global::System.Decimal),
                    Position = 10,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "MaxDrawdownTroughUtc",
                    ParameterType = typeof(global::System.DateTime),
                    Position = 11,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "MaxDrawdownTroughEquity",
                    ParameterType = typeof(global::System.Decimal),
                    Position = 12,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "PeakUsedMarginMoney",
                    ParameterType = typeof(global::System.Decimal),
                    Position = 13,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "PeakMarginUtc",
                    ParameterType = typeof(global::System.DateTime),
                    Position = 14,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "MarginTimeIntegralMoneySeconds",
                    ParameterType = typeof(global::System.Decimal),
                    Position = 15,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "TimeWeightedAverageUsedMarginMoney",
                    ParameterType = typeof(global::System.Decimal?),
                    Position = 16,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "AnnualisedProfitToMaxDrawdownRatio",
                    ParameterType = typeof(global::System.Decimal?),
                    Position = 17,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "MeasurementComplete",
                    ParameterType = typeof(global::System.Boolean),
                    Position = 18,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    // The parameter type is the read-only list interface, so the element type the
                    // reader produces for this slot is string.
                    Name = "IncompleteReasons",
                    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>),
                    Position = 19,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    // Position 20 is the final index, which makes the array length 21. Adding a
                    // field means appending an entry here with the next position and writing it in
                    // the serializer above.
                    Name = "RequestedIntervalComplete",
                    ParameterType = typeof(global::System.Boolean),
                    Position = 20,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
            };
        }

        /// <summary>
        /// Builds one descriptor per property of PortfolioOptimizationEstimate, then binds all four
        /// to the given options. Each descriptor reaches the property through a static lambda that
        /// casts the boxed object, so no reflection is used on the normal read or write path.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreateEstimatePropertyInfos(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Converter = null means the converter for the property's declared type is resolved
            // from the options. JsonPropertyName = null means the CLR name, after any naming
            // policy in the options, becomes the JSON key.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate),
                Converter = null,
                Getter = static obj => ((global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate)obj).EstimatedTradeCount,
                Setter = static (obj, value) => ((global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate)obj).EstimatedTradeCount = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EstimatedTradeCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate).GetProperty("EstimatedTradeCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null),
            };
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate),
                Converter = null,
                Getter = static obj => ((global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate)obj).EstimatedCapitalUsage,
                Setter = static (obj, value) => ((global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate)obj).EstimatedCapitalUsage = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EstimatedCapitalUsage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate).GetProperty("EstimatedCapitalUsage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Like the two descriptors before it, this one is typed Int32, so its getter, its
            // setter and the reflection lookup all expect an Int32 property.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate),
                Converter = null,
                Getter = static obj => ((global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate)obj).TerminalCapital,
                Setter = static (obj, value) => ((global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate)obj).TerminalCapital = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TerminalCapital",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate).GetProperty("TerminalCapital", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Duration uses the TimeSpan converter from the options. By default that converter
            // writes the constant format, so 1 day and 2 hours becomes "1.02:00:00".
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.TimeSpan>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate),
                Converter = null,
                Getter = static obj => ((global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate)obj).Duration,
                Setter = static (obj, value) => ((global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate)obj).Duration = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Duration",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate).GetProperty("Duration", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.TimeSpan), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CreatePropertyInfo combines each descriptor with the options. The array order is the
            // order in which the properties are written: trade count, capital usage, terminal
            // capital, then duration.
            return new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[]
            {
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0),
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1),
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2),
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3),
            };
        }

            /// <summary>
            /// Returns the metadata for PortfolioOptimizationHistoryEntry. If the options already
            /// supply a custom converter for the type, that result is returned as it is and none of
            /// the object metadata below is built.
            /// </summary>
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WELVORO.Optimization.Portfolio.PortfolioOptimizationHistoryEntry> CreateHistoryEntryTypeInfo(global::System.Text.Json.JsonSerializerOptions options)
            {
                if (!TryGetTypeInfoForRuntimeCustomConverter<global::WELVORO.Optimization.Portfolio.PortfolioOptimizationHistoryEntry>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::WELVORO.Optimization.Portfolio.PortfolioOptimizationHistoryEntry> jsonTypeInfo))
                {
                    var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::WELVORO.Optimization.Portfolio.PortfolioOptimizationHistoryEntry>
                    {
                        // With no parameterless creator, deserialization can only produce an
                        // instance through the 13-argument constructor below.
                        ObjectCreator = null,
                        ObjectWithParameterizedConstructorCreator = static args => new global::WELVORO.Optimization.Portfolio.PortfolioOptimizationHistoryEntry(
                                (global::System.String)args[0],
                                (global::System.String)args[1],
                                (global::System.String)args[2],
                                (global::System.DateTime)args[3],
                                (global::System.DateTime)args[4],
                                (global::System.Decimal)args[5],
                                (global::System.Decimal)args[6],
                                (global::System.Decimal)args[7],
                                (global::System.Decimal?)args[8],
                                (global::System.Decimal?)args[9],
                                (global::WELVORO.Engine.BacktestCapitalUsageMetrics)args[10],
                                (global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate)args[11],
                                (global::System.DateTimeOffset)args[12]),
                        PropertyMetadataInitializer = _ => CreateHistoryEntryPropertyInfos(options),
                        ConstructorParameterMetadataInitializer = CreateHistoryEntryParameterInfos,
                        ConstructorAttributeProviderFactory = static () => typeof(global::WELVORO.Optimization.Portfolio.PortfolioOptimizationHistoryEntry).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, new global::System.Type[] {
                            typeof(global::System.String),
                            typeof(global::System.String),
                            typeof(global::System.String),
                            typeof(global::System.DateTime),
                            typeof(global::System.DateTime),
                            typeof(global::System.Decimal),
                            typeof(global::System.Decimal),
                            typeof(global::System.Decimal),
                            typeof(global::System.Decimal?),
                            typeof(global::System.Decimal?),
                            typeof(global::WELVORO.Engine.BacktestCapitalUsageMetrics),
                            typeof(global::WELVORO.Optimization.Portfolio.PortfolioOptimizationEstimate),
                            typeof(global::System.DateTimeOffset)}, null),
                        SerializeHandler = this.WriteHistoryEntry,
                    };
                    // Creates the typed object metadata from the creator, initializers and handler
                    // collected above.
                    jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::WELVORO.Optimization.Portfolio.PortfolioOptimizationHistoryEntry>(options, objectInfo);
                    // Records this context as the resolver that produced the metadata.
                    jsonTypeInfo.OriginatingResolver = this;
                    // A null NumberHandling leaves number handling to whatever the options
                    // specify, with no override at type level.
                    jsonTypeInfo.NumberHandling = null;
                }

                // Returns either the converter-based info from the check above or the object
                // metadata just built.
                return jsonTypeInfo;
            }
        }
}
