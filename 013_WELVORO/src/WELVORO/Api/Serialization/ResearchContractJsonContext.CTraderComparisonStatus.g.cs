#nullable disable annotations

namespace WELVORO.Api.Serialization;

partial class ResearchContractJsonContext
{
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreatePropertyInfos6(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse),
            Converter = null,
            Getter = static obj => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).Id,
            Setter = static (obj, value) => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).Id = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = @"id",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse).GetProperty(@"Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse),
            Converter = null,
            Getter = static obj => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).Status,
            Setter = static (obj, value) => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).Status = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = @"status",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse).GetProperty(@"Status", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime> info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse),
            Converter = null,
            Getter = static obj => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).StartedAt,
            Setter = static (obj, value) => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).StartedAt = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = @"startedAt",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse).GetProperty(@"StartedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info2);
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.DateTime>> info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.DateTime>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse),
            Converter = null,
            Getter = static obj => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).CompletedAt,
            Setter = static (obj, value) => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).CompletedAt = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = @"completedAt",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse).GetProperty(@"CompletedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.Nullable<global::System.DateTime>), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.DateTime>>(options, info3);
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse),
            Converter = null,
            Getter = static obj => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).TotalCandidates,
            Setter = static (obj, value) => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).TotalCandidates = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = @"totalCandidates",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse).GetProperty(@"TotalCandidates", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info4);
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse),
            Converter = null,
            Getter = static obj => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).CompletedCandidates,
            Setter = static (obj, value) => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).CompletedCandidates = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = @"completedCandidates",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse).GetProperty(@"CompletedCandidates", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info5);
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse),
            Converter = null,
            Getter = static obj => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).ProgressPercent,
            Setter = static (obj, value) => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).ProgressPercent = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = @"progressPercent",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse).GetProperty(@"ProgressPercent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info6);
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse),
            Converter = null,
            Getter = static obj => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).Error,
            Setter = static (obj, value) => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).Error = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = @"error",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse).GetProperty(@"Error", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info7);
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse),
            Converter = null,
            Getter = static obj => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).SummaryPath,
            Setter = static (obj, value) => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).SummaryPath = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = @"summaryPath",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse).GetProperty(@"SummaryPath", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info8);
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse),
            Converter = null,
            Getter = static obj => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).MarkdownPath,
            Setter = static (obj, value) => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).MarkdownPath = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = @"markdownPath",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse).GetProperty(@"MarkdownPath", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info9);
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::WELVORO.Api.Models.CTraderComparisonResultRow>> info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::WELVORO.Api.Models.CTraderComparisonResultRow>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse),
            Converter = null,
            Getter = static obj => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).Results,
            Setter = static (obj, value) => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).Results = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = @"results",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse).GetProperty(@"Results", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.Collections.Generic.List<global::WELVORO.Api.Models.CTraderComparisonResultRow>), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::WELVORO.Api.Models.CTraderComparisonResultRow>>(options, info10);
        properties[10].IsGetNullable = false;
        properties[10].IsSetNullable = false;
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>> info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse),
            Converter = null,
            Getter = static obj => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).ArtifactPaths,
            Setter = static (obj, value) => ((global::WELVORO.Api.Models.CTraderComparisonStatusResponse)obj).ArtifactPaths = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = @"artifactPaths",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::WELVORO.Api.Models.CTraderComparisonStatusResponse).GetProperty(@"ArtifactPaths", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, info11);
        properties[11].IsGetNullable = false;
        properties[11].IsSetNullable = false;
        return properties;
    }

    private void WriteStatusResponse(global::System.Text.Json.Utf8JsonWriter writer, global::WELVORO.Api.Models.CTraderComparisonStatusResponse? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        string? valueId = value.Id;
        if (valueId != null)
        {
            writer.WriteString(EncodedPropertyName031, valueId);
        }

        string? valueStatus = value.Status;
        if (valueStatus != null)
        {
            writer.WriteString(epec, valueStatus);
        }

        writer.WriteString(eped, value.StartedAt);
        global::System.Nullable<global::System.DateTime> valueCompletedAt = value.CompletedAt;
        if (valueCompletedAt != null)
        {
            writer.WritePropertyName(epee);
            global::System.Text.Json.JsonSerializer.Serialize(writer, valueCompletedAt, NullableDateTime);
        }

        writer.WriteNumber(EncodedPropertyName209, value.TotalCandidates);
        writer.WriteNumber(EncodedPropertyName210, value.CompletedCandidates);
        writer.WriteNumber(epht, value.ProgressPercent);
        string? valueError = value.Error;
        if (valueError != null)
        {
            writer.WriteString(epef, valueError);
        }

        string? valueSummaryPath = value.SummaryPath;
        if (valueSummaryPath != null)
        {
            writer.WriteString(EncodedPropertyName211, valueSummaryPath);
        }

        string? valueMarkdownPath = value.MarkdownPath;
        if (valueMarkdownPath != null)
        {
            writer.WriteString(EncodedPropertyName212, valueMarkdownPath);
        }

        global::System.Collections.Generic.List<global::WELVORO.Api.Models.CTraderComparisonResultRow> valueResults = value.Results;
        if (valueResults != null)
        {
            writer.WritePropertyName(EncodedPropertyName213);
            this.A(writer, valueResults);
        }

        global::System.Collections.Generic.List<string> valueArtifactPaths = value.ArtifactPaths;
        if (valueArtifactPaths != null)
        {
            writer.WritePropertyName(EncodedPropertyName214);
            this.A(writer, valueArtifactPaths);
        }

        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CreateParameterInfos7()
    {
        return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = @"id",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = @"status",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = @"startedAt",
                ParameterType = typeof(global::System.DateTime),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = @"completedAt",
                ParameterType = typeof(global::System.Nullable<global::System.DateTime>),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = @"totalCandidates",
                ParameterType = typeof(int),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = @"completedCandidates",
                ParameterType = typeof(int),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = @"progressPercent",
                ParameterType = typeof(double),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = @"error",
                ParameterType = typeof(string),
                Position = 7,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = @"summaryPath",
                ParameterType = typeof(string),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = @"markdownPath",
                ParameterType = typeof(string),
                Position = 9,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = @"results",
                ParameterType = typeof(global::System.Collections.Generic.List<global::WELVORO.Api.Models.CTraderComparisonResultRow>),
                Position = 10,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = @"artifactPaths",
                ParameterType = typeof(global::System.Collections.Generic.List<string>),
                Position = 11,
                IsNullable = false,
                IsMemberInitializer = true,
            }
        };
    }
}

#nullable restore
