#nullable disable annotations

namespace WELVORO.Api.Serialization
{
    public partial class ResearchContractJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private void WriteTrade(global::System.Text.Json.Utf8JsonWriter writer, global::WELVORO.Api.Models.PortfolioCandidateTradeDto value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteNumber(EncodedPropertyName031, value.Id);
            writer.WriteNumber(EncodedPropertyName355, value.SourceTradeId);
            if (value.StrategyId != null)
            { writer.WriteString(EncodedPropertyName329, value.StrategyId); }
            if (value.InstrumentKey != null)
            { writer.WriteString(EncodedPropertyName330, value.InstrumentKey); }
            if (value.InstrumentId != null)
            { writer.WriteString(EncodedPropertyName034, value.InstrumentId); }
            if (value.ExecutionAccountId != null)
            { writer.WriteString(EncodedPropertyName092, value.ExecutionAccountId); }
            if (value.BrokerId != null)
            { writer.WriteString(EncodedPropertyName037, value.BrokerId); }
            if (value.BrokerAccountId != null)
            { writer.WriteString(EncodedPropertyName038, value.BrokerAccountId); }
            if (value.AccountCurrency != null)
            { writer.WriteString(EncodedPropertyName039, value.AccountCurrency); }
            if (value.ReportingCurrency != null)
            { writer.WriteString(EncodedPropertyName356, value.ReportingCurrency); }
            if (value.Symbol != null)
            { writer.WriteString(EncodedPropertyName101, value.Symbol); }
            if (value.Direction != null)
            { writer.WriteString(EncodedPropertyName035, value.Direction); }
            writer.WriteString(EncodedPropertyName357, value.EntryTime);
            writer.WriteNumber(EncodedPropertyName358, value.EntryPrice);
            if (value.ExitTime.HasValue)
            {
                writer.WritePropertyName(EncodedPropertyName359);
                global::System.Text.Json.JsonSerializer.Serialize(writer, value.ExitTime, NullableDateTime);
            }
            if (value.ExitPrice.HasValue)
            {
                writer.WritePropertyName(EncodedPropertyName360);
                global::System.Text.Json.JsonSerializer.Serialize(writer, value.ExitPrice, NullableDecimal);
            }
            writer.WriteNumber(EncodedPropertyName332, value.Quantity);
            writer.WriteNumber(EncodedPropertyName333, value.SourceQuantity);
            writer.WriteNumber(EncodedPropertyName334, value.CapitalScale);
            if (value.GrossProfitAccountCurrency.HasValue)
            {
                writer.WritePropertyName(EncodedPropertyName361);
                global::System.Text.Json.JsonSerializer.Serialize(writer, value.GrossProfitAccountCurrency, NullableDecimal);
            }
            writer.WriteNumber(EncodedPropertyName362, value.CommissionAccountCurrency);
            writer.WriteNumber(EncodedPropertyName363, value.SwapAccountCurrency);
            if (value.NetProfitAccountCurrency.HasValue)
            {
                writer.WritePropertyName(EncodedPropertyName364);
                global::System.Text.Json.JsonSerializer.Serialize(writer, value.NetProfitAccountCurrency, NullableDecimal);
            }
            if (value.GrossProfitReportingCurrency.HasValue)
            {
                writer.WritePropertyName(EncodedPropertyName365);
                global::System.Text.Json.JsonSerializer.Serialize(writer, value.GrossProfitReportingCurrency, NullableDecimal);
            }
            writer.WriteNumber(EncodedPropertyName366, value.CommissionReportingCurrency);
            writer.WriteNumber(EncodedPropertyName367, value.SwapReportingCurrency);
            if (value.NetProfitReportingCurrency.HasValue)
            {
                writer.WritePropertyName(EncodedPropertyName368);
                global::System.Text.Json.JsonSerializer.Serialize(writer, value.NetProfitReportingCurrency, NullableDecimal);
            }
            writer.WriteBoolean(EncodedPropertyName369, value.IsOpen);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CreateParameterInfos9()
        {
            return [
                new()
                {
                    Name = @"brokerExecutionOrderId",
                    ParameterType = typeof(long),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"sourceTradeId",
                    ParameterType = typeof(long),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"strategyId",
                    ParameterType = typeof(string),
                    Position = 2,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"instrumentKey",
                    ParameterType = typeof(string),
                    Position = 3,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"executionAccountId",
                    ParameterType = typeof(string),
                    Position = 4,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"brokerAccountId",
                    ParameterType = typeof(string),
                    Position = 5,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"brokerId",
                    ParameterType = typeof(string),
                    Position = 6,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"instrumentId",
                    ParameterType = typeof(string),
                    Position = 7,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"symbol",
                    ParameterType = typeof(string),
                    Position = 8,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"accountCurrency",
                    ParameterType = typeof(string),
                    Position = 9,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"reportingCurrency",
                    ParameterType = typeof(string),
                    Position = 10,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"direction",
                    ParameterType = typeof(string),
                    Position = 11,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"entryTime",
                    ParameterType = typeof(global::System.DateTime),
                    Position = 12,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"quantity",
                    ParameterType = typeof(decimal),
                    Position = 13,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"exitTime",
                    ParameterType = typeof(global::System.DateTime?),
                    Position = 14,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"exitPrice",
                    ParameterType = typeof(decimal?),
                    Position = 15,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"entryPrice",
                    ParameterType = typeof(decimal),
                    Position = 16,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"sourceQuantity",
                    ParameterType = typeof(decimal),
                    Position = 17,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"capitalScale",
                    ParameterType = typeof(decimal),
                    Position = 18,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"netProfitAccountCurrency",
                    ParameterType = typeof(decimal?),
                    Position = 19,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"commissionAccountCurrency",
                    ParameterType = typeof(decimal),
                    Position = 20,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"swapAccountCurrency",
                    ParameterType = typeof(decimal),
                    Position = 21,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"grossProfitAccountCurrency",
                    ParameterType = typeof(decimal?),
                    Position = 22,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"netProfitReportingCurrency",
                    ParameterType = typeof(decimal?),
                    Position = 23,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"commissionReportingCurrency",
                    ParameterType = typeof(decimal),
                    Position = 24,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"swapReportingCurrency",
                    ParameterType = typeof(decimal),
                    Position = 25,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"grossProfitReportingCurrency",
                    ParameterType = typeof(decimal?),
                    Position = 26,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = @"isOpen",
                    ParameterType = typeof(bool),
                    Position = 27,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
            ];
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreateProperties(global::System.Text.Json.JsonSerializerOptions options)
        {
            var declaringType = typeof(global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse);
            var ti0 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(
                options,
                        new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                        {
                            IsProperty = true,
                            IsPublic = true,
                            IsVirtual = false,
                            DeclaringType = declaringType,
                            Converter = null,
                            Getter = static obj => ((global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse)obj).Direction,
                            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Init only property"),
                            IgnoreCondition = default,
                            HasJsonInclude = false,
                            IsExtensionData = false,
                            NumberHandling = default,
                            PropertyName = @"direction",
                            JsonPropertyName = null,
                            AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse).GetProperty(@"Direction", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.GetProperty | global::System.Reflection.BindingFlags.SetProperty),
                        });
            ti0.IsRequired = true;
            ti0.IsGetNullable = false;
            ti0.IsSetNullable = false;
            var ti1 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(
                options,
                        new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                        {
                            IsProperty = true,
                            IsPublic = true,
                            IsVirtual = false,
                            DeclaringType = declaringType,
                            Converter = null,
                            Getter = static obj => ((global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse)obj).StrategyId,
                            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Init only property"),
                            IgnoreCondition = default,
                            HasJsonInclude = false,
                            IsExtensionData = false,
                            NumberHandling = default,
                            PropertyName = @"strategyId",
                            JsonPropertyName = null,
                            AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse).GetProperty(@"StrategyId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.GetProperty | global::System.Reflection.BindingFlags.SetProperty),
                        });
            ti1.IsRequired = true;
            ti1.IsGetNullable = false;
            ti1.IsSetNullable = false;
            var ti2 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(
                options,
                        new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                        {
                            IsProperty = true,
                            IsPublic = true,
                            IsVirtual = false,
                            DeclaringType = declaringType,
                            Converter = null,
                            Getter = static obj => ((global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse)obj).Symbol,
                            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Init only property"),
                            IgnoreCondition = default,
                            HasJsonInclude = false,
                            IsExtensionData = false,
                            NumberHandling = default,
                            PropertyName = @"symbol",
                            JsonPropertyName = null,
                            AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse).GetProperty(@"Symbol", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.GetProperty | global::System.Reflection.BindingFlags.SetProperty),
                        });
            ti2.IsRequired = true;
            ti2.IsGetNullable = false;
            ti2.IsSetNullable = false;
            var ti3 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(
                options,
                    new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = declaringType,
                        Converter = null,
                        Getter = static obj => ((global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse)obj).PageNumber,
                        Setter = static (obj, value) => ((global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse)obj).PageNumber = value,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = @"pageNumber",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse).GetProperty(@"PageNumber", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.GetProperty | global::System.Reflection.BindingFlags.SetProperty),
                    });
            var ti4 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(
                options,
                    new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = declaringType,
                        Converter = null,
                        Getter = static obj => ((global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse)obj).PageSize,
                        Setter = static (obj, value) => ((global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse)obj).PageSize = value,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = @"pageSize",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse).GetProperty(@"PageSize", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.GetProperty | global::System.Reflection.BindingFlags.SetProperty),
                    });
            var ti5 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(
                options,
                    new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = declaringType,
                        Converter = null,
                        Getter = static obj => ((global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse)obj).TotalCount,
                        Setter = static (obj, value) => ((global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse)obj).TotalCount = value,
                        IgnoreCondition = default,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = default,
                        PropertyName = @"totalCount",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse).GetProperty(@"TotalCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.GetProperty | global::System.Reflection.BindingFlags.SetProperty),
                    });
            var ti6 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::WELVORO.Api.Models.PortfolioCandidateTradeDto>>(
                options,
                        new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::WELVORO.Api.Models.PortfolioCandidateTradeDto>>
                        {
                            IsProperty = true,
                            IsPublic = true,
                            IsVirtual = false,
                            DeclaringType = declaringType,
                            Converter = null,
                            Getter = static obj => ((global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse)obj).Records,
                            Setter = static (obj, value) => ((global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse)obj).Records = value,
                            IgnoreCondition = default,
                            HasJsonInclude = false,
                            IsExtensionData = false,
                            NumberHandling = default,
                            PropertyName = @"records",
                            JsonPropertyName = null,
                            AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.PortfolioCandidateTradePageResponse).GetProperty(@"Records", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.GetProperty | global::System.Reflection.BindingFlags.SetProperty),
                        });
            ti6.IsGetNullable = false;
            ti6.IsSetNullable = false;
            return [
                ti0,
                ti1,
                ti2,
                ti3,
                ti4,
                ti5,
                ti6,
            ];
        }
    }
}
