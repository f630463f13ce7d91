/*
 * Tells System.Text.Json how to write and bind an index-universe dataset, its snapshots and the
 * ASP.NET Core ProblemDetails type, as one part of a partial JsonSerializerContext. WriteDataset
 * writes a dataset straight to a Utf8JsonWriter using pre-encoded property names, leaves out null
 * strings and a null snapshot list, and passes the list on to A. GetParameterInfoValues lists
 * eight initializer parameters by position. The two property-info builders create JsonPropertyInfo
 * arrays with JsonMetadataServices for the JsonSerializerOptions they are given. They store their
 * getter, setter and attribute-provider delegates in static DelegateCache fields the first time
 * they run and reuse them on later calls.
 */
#pragma warning disable
using WELVORO.Api.Endpoints;
using WELVORO.Api.Services;
using WELVORO.Api.Services.CrashReporting;
using WELVORO.Engine;
using System;
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;
#nullable disable
namespace WELVORO.Api.Serialization
{
    public partial class PlatformContractJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes one dataset as a JSON object with the writer's low-level API and does no
        /// reflection. Properties come out in the order of the statements below: four optional
        /// strings, the retrieval time, the two coverage dates, then the optional snapshot list.
        /// Any reader that depends on property order relies on this sequence.
        /// </summary>
        private void WriteDataset(Utf8JsonWriter writer, IndexUniverseDataset value)
        {
            // A null dataset becomes the JSON literal null and not an empty object, so the caller
            // still gets a valid value in that position.
            if (value is null)
            {
                // Writing null here counts as the whole value, so the method must not go on to
                // open an object.
                writer.WriteNullValue();
                // Returning early also keeps the later member reads from running on a null
                // reference.
                return;
            }

            // Every property write below needs this open object, and the closing WriteEndObject at
            // the end must pair with it or the writer reports invalid JSON.
            writer.WriteStartObject();

            // Each member is read into a local once, so the null test and the write both use the
            // same value.
            string indexId = value.IndexId;
            // When the id is null the property is left out entirely rather than written as null. A
            // reader of the output therefore sees the key as absent.
            if (indexId is not null)
            {
                // The name is a pre-encoded JsonEncodedText, so it is not escaped again on every
                // call.
                writer.WriteString(EncodedPropertyName111, indexId);
            }

            // Version follows the same rule as the id: it is written only when non-null, otherwise
            // the key is absent.
            string version = value.Version;
            if (version is not null)
            {
                // The property name comes from the enbb field, which is shared with whatever else
                // in the class uses it.
                writer.WriteString(enbb, version);
            }

            // Source is also optional in the output and is skipped when null.
            string source = value.Source;
            if (source is not null)
            {
                // The source string is written under the SourceName encoded name.
                writer.WriteString(SourceName, source);
            }

            // The source URL is the last of the four optional strings, and null again means no key
            // at all.
            string sourceUrl = value.SourceUrl;
            if (sourceUrl is not null)
            {
                // The string is written as is. The writer escapes characters in the value
                // according to its encoder.
                writer.WriteString(EncodedPropertyName112, sourceUrl);
            }

            // The retrieval time has no null check because DateTime is a value type, so this key
            // is always present. Utf8JsonWriter writes a DateTime as an ISO 8601 string.
            writer.WriteString(EncodedPropertyName113, value.RetrievedAtUtc);
            // Writing the name separately leaves the writer waiting for a value, which the
            // following Serialize call supplies.
            writer.WritePropertyName(EncodedPropertyName114);
            // The coverage start is handed to JsonSerializer with the context's DateOnly member,
            // so the date is formatted by that metadata and not written by hand.
            JsonSerializer.Serialize(writer, value.CoverageStart, DateOnly);
            // The coverage end is always written as well, because DateOnly cannot be null.
            writer.WritePropertyName(CoverageEndName);
            // This uses the same DateOnly member as the start date, so both dates share one
            // format.
            JsonSerializer.Serialize(writer, value.CoverageEnd, DateOnly);

            // Read once so the null test and the call to A see the same list.
            System.Collections.Generic.List<IndexUniverseSnapshot> snapshots = value.Snapshots;
            // With a null list both the key and the value are left out. An empty list still passes
            // this test and is handed on.
            if (snapshots is not null)
            {
                // The name has to come first: A is called with the writer already expecting a
                // value.
                writer.WritePropertyName(EncodedPropertyName161);
                // The list is passed to A with the same writer and nothing else, so A's output
                // becomes this property's value.
                A(writer, snapshots);
            }

            // Closes the object opened above. Every non-null path reaches this line.
            writer.WriteEndObject();
        }
        /// <summary>
        /// Gives eight parameter descriptors, numbered 0 to 7, for building an object during
        /// deserialization. Their types run four strings, a DateTime, two DateOnly values and a
        /// List of IndexUniverseSnapshot, the same order in which WriteDataset writes its members.
        /// </summary>
        private static JsonParameterInfoValues[] GetParameterInfoValues()
        {
            // The array length and each Position must agree. A descriptor at the wrong index would
            // bind a JSON value to the wrong slot.
            return new JsonParameterInfoValues[8]
            {
            new JsonParameterInfoValues
            {
                // Every entry has IsMemberInitializer set, so it stands for a member set by an
                // object initializer and not a constructor argument. IsNullable false marks each
                // one as non-nullable. Names come from Localization.Messages lookups at call time.
                Name = Localization.Messages.bOd(),
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = Localization.Messages.bmf(),
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = Localization.Messages.aJw(),
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = Localization.Messages.bth(),
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = Localization.Messages.bTq(),
                ParameterType = typeof(global::System.DateTime),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = Localization.Messages.CIz(),
                ParameterType = typeof(global::System.DateOnly),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = Localization.Messages.CiA(),
                ParameterType = typeof(global::System.DateOnly),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = Localization.Messages.CpH(),
                ParameterType = typeof(global::System.Collections.Generic.List<global::WELVORO.Engine.IndexUniverseSnapshot>),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true
            }
            };
        }
        /// <summary>
        /// Builds metadata for the two IndexUniverseSnapshot properties: a DateOnly value and a
        /// List of string. Each delegate is stored in a DelegateCache field with ??= semantics, so
        /// the first call creates it and later calls with other options reuse the same instance.
        /// </summary>
        private static JsonPropertyInfo[] GetSnapshotPropertyInfos(JsonSerializerOptions options)
        {
            // The array is created with exactly two entries. The two index-based writes below
            // depend on that layout.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2]
            {
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::System.DateOnly>
                {
                    // Both properties are public, non-virtual instance properties. A null
                    // Converter lets the serializer find a converter for the property type from
                    // the options.
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::WELVORO.Engine.IndexUniverseSnapshot),
                    Converter = null,
                    Getter = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.entz ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.entz = new global::System.Func<object, global::System.DateOnly>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eouq)),
                    Setter = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enua ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enua = new global::System.Action<object, global::System.DateOnly>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eour)),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = Localization.Messages.Cph(),
                    JsonPropertyName = null,
                    AttributeProviderFactory = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Cm ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Cm = new global::System.Func<global::System.Reflection.ICustomAttributeProvider>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eous))
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
                {
                    // The list property has no ignore condition, so a null list is still written,
                    // as JSON null, unless the nullability flags below stop it.
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::WELVORO.Engine.IndexUniverseSnapshot),
                    Converter = null,
                    Getter = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enub ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enub = new global::System.Func<object, global::System.Collections.Generic.List<string>>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eout)),
                    Setter = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enuc ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enuc = new global::System.Action<object, global::System.Collections.Generic.List<string>>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eouu)),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = Localization.Messages.Bri(),
                    JsonPropertyName = null,
                    AttributeProviderFactory = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.CN ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.CN = new global::System.Func<global::System.Reflection.ICustomAttributeProvider>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eouv))
                })
            };
            // Marks the list's getter as non-nullable. When the options turn on
            // RespectNullableAnnotations, serializing a snapshot whose list is null throws instead
            // of writing null.
            properties[1].IsGetNullable = false;
            // Does the same on the read side: with RespectNullableAnnotations on, a JSON null for
            // this list fails deserialization instead of setting the property to null.
            properties[1].IsSetNullable = false;
            // The DateOnly property keeps default flags because a value type cannot be null
            // anyway.
            return properties;
        }
        /// <summary>
        /// Builds metadata for six ProblemDetails properties: four strings, a nullable int and an
        /// IDictionary of string to object. The first five carry explicit JSON names and
        /// WhenWritingNull, so null values are left out of the output rather than written as null.
        /// </summary>
        private static JsonPropertyInfo[] GetProblemDetailsPropertyInfos(JsonSerializerOptions options)
        {
            // The later Order and nullability writes refer to these six slots by index, so entries
            // must not be reordered.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[6]
            {
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Microsoft.AspNetCore.Mvc.ProblemDetails),
                    Converter = null,
                    Getter = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enue ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enue = new global::System.Func<object, string>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eouy)),
                    Setter = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enuf ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enuf = new global::System.Action<object, string>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eouz)),
                    IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = Localization.Messages.bkQ(),
                    JsonPropertyName = Localization.Messages.BE(),
                    AttributeProviderFactory = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.CO ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.CO = new global::System.Func<global::System.Reflection.ICustomAttributeProvider>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eova))
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Microsoft.AspNetCore.Mvc.ProblemDetails),
                    Converter = null,
                    Getter = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enug ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enug = new global::System.Func<object, string>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eovb)),
                    Setter = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enuh ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enuh = new global::System.Action<object, string>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eovc)),
                    IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = Localization.Messages.bsw(),
                    JsonPropertyName = Localization.Messages.bAo(),
                    AttributeProviderFactory = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Co ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Co = new global::System.Func<global::System.Reflection.ICustomAttributeProvider>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eovd))
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<int?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Microsoft.AspNetCore.Mvc.ProblemDetails),
                    Converter = null,
                    Getter = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enui ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enui = new global::System.Func<object, int?>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eove)),
                    Setter = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enuj ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enuj = new global::System.Action<object, int?>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eovf)),
                    IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = Localization.Messages.bLk(),
                    JsonPropertyName = Localization.Messages.im(),
                    AttributeProviderFactory = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.CP ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.CP = new global::System.Func<global::System.Reflection.ICustomAttributeProvider>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eovg))
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Microsoft.AspNetCore.Mvc.ProblemDetails),
                    Converter = null,
                    Getter = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enuk ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enuk = new global::System.Func<object, string>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eovh)),
                    Setter = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enul ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enul = new global::System.Action<object, string>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eovi)),
                    IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = Localization.Messages.CfF(),
                    JsonPropertyName = Localization.Messages.aac(),
                    AttributeProviderFactory = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Cp ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Cp = new global::System.Func<global::System.Reflection.ICustomAttributeProvider>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eovj))
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Microsoft.AspNetCore.Mvc.ProblemDetails),
                    Converter = null,
                    Getter = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enun ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enun = new global::System.Func<object, string>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eovk)),
                    Setter = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enuo ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enuo = new global::System.Action<object, string>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eovl)),
                    IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = Localization.Messages.bMS(),
                    JsonPropertyName = Localization.Messages.CtO(),
                    AttributeProviderFactory = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.CQ ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.CQ = new global::System.Func<global::System.Reflection.ICustomAttributeProvider>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eovm))
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::System.Collections.Generic.IDictionary<string, object>>
                {
                    // IsExtensionData makes this dictionary a catch-all. On read, JSON properties
                    // that match no other property go into it, and on write its entries appear as
                    // ordinary properties of the same object. Its PropertyName is used for
                    // metadata only, since JsonPropertyName is null and the dictionary is never
                    // written under its own key.
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Microsoft.AspNetCore.Mvc.ProblemDetails),
                    Converter = null,
                    Getter = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enup ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enup = new global::System.Func<object, global::System.Collections.Generic.IDictionary<string, object>>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eovn)),
                    Setter = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enuq ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.enuq = new global::System.Action<object, global::System.Collections.Generic.IDictionary<string, object>>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eovo)),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = true,
                    NumberHandling = null,
                    PropertyName = Localization.Messages.cwg(),
                    JsonPropertyName = null,
                    AttributeProviderFactory = global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Cq ?? (global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Cq = new global::System.Func<global::System.Reflection.ICustomAttributeProvider>(global::WELVORO.Api.Serialization.PlatformContractJsonContext.DelegateCache.Accessors.eovp))
                })
            };
            // Negative orders sort these properties ahead of any property with the default order
            // 0. For example, the entries at indexes 0 to 4 get -5 to -1 and so are written in
            // exactly their array order.
            properties[0].Order = -5;
            // Only the relative order matters, so each index gets a value one higher than the
            // last.
            properties[1].Order = -4;
            // The nullable int sits in the middle of the five named properties in the output.
            properties[2].Order = -3;
            // Index 3 keeps the second-to-last place among the named properties.
            properties[3].Order = -2;
            // With -1 this is the last named property written before anything of order 0.
            properties[4].Order = -1;
            // The extension dictionary keeps order 0 and gets non-nullable flags. With
            // RespectNullableAnnotations on, a null dictionary raises an error instead of being
            // accepted.
            properties[5].IsGetNullable = false;
            // Setting both flags covers reading as well as writing the dictionary.
            properties[5].IsSetNullable = false;
            // The caller gets the array exactly as configured and in slot order, with each entry
            // bound to the options that were passed in.
            return properties;
        }
    }
}
