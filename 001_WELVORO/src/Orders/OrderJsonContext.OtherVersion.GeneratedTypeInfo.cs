/*
 * Supplies System.Text.Json metadata for the order persistence types through a context that also
 * serves as its own type resolver. Callers reach metadata through properties such as String or
 * through the public GetTypeInfo, both of which go through the context's Options. The options call
 * back into the explicit IJsonTypeInfoResolver.GetTypeInfo, which picks a factory method by exact
 * type match. Each factory first uses a converter registered in the options if one applies, falls
 * back to built-in metadata otherwise, and records this context as the originating resolver. The
 * static constructor builds the shared default options, the Default instance and the pre-encoded
 * property names held in static fields.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Orders
{
    internal sealed partial class OrderJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// The metadata is fetched once and cached in stringTypeInfo, and later reads reuse it. The
        /// cast holds because the resolver below answers typeof(string) with CreateStringTypeInfo,
        /// which returns JsonTypeInfo&lt;string&gt;.
        /// </summary>
        public JsonTypeInfo<string> String => stringTypeInfo ?? (stringTypeInfo = (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string)));

        private JsonTypeInfo<string> CreateStringTypeInfo(JsonSerializerOptions options)
        {
            JsonTypeInfo<string>? info;
            // A string converter registered in the options takes precedence, and the built-in
            // StringConverter is only the fallback.
            if (!TryCreateTypeInfo<string>(options, out info))
            {
                info = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }

            // Every factory in this context sets this before returning, so each resulting metadata
            // object names this context as its source.
            info.OriginatingResolver = this;
            return info;
        }

        /// <summary>
        /// This is one shared instance, built in the static constructor over a copy of
        /// defaultOptions.
        /// </summary>
        public static OrderJsonContext Default => defaultContext;

        /// <summary>
        /// Each instance reports defaultOptions as its generated options, whichever constructor
        /// created it.
        /// </summary>
        private readonly JsonSerializerOptions serializerOptions = defaultOptions;

        protected override JsonSerializerOptions GeneratedSerializerOptions => serializerOptions;

        public OrderJsonContext() : base(null)
        {
        }

        /// <summary>
        /// Options passed here are handed to the base context. Default is built through this
        /// constructor with a fresh copy, so defaultOptions itself is never passed to a context
        /// here.
        /// </summary>
        public OrderJsonContext(JsonSerializerOptions options) : base(options)
        {
        }

        /// <summary>
        /// Returns false with a null info when no registered converter handles the type, so the
        /// caller can build default metadata instead.
        /// </summary>
        private static bool TryCreateTypeInfo<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType>? info)
        {
            JsonConverter? converter = FindConverter(typeof(TJsonMetadataType), options);
            if (converter == null)
            {
                info = null;
                return false;
            }

            info = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
            return true;
        }

        private static JsonConverter? FindConverter(Type type, JsonSerializerOptions options)
        {
            // Converters are checked in registration order, and the first whose CanConvert returns
            // true wins. Null entries are skipped because the null-conditional call yields null,
            // not true.
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? potentialConverter = options.Converters[i];
                if (potentialConverter?.CanConvert(type) == true)
                {
                    // false skips the second CanConvert check, because the loop has just made it.
                    return ResolveConverter(type, potentialConverter, options, false);
                }
            }

            return null;
        }

        private static JsonConverter? ResolveConverter(Type type, JsonConverter? converter, JsonSerializerOptions options, bool resolveConverter = true)
        {
            // The check runs only when resolveConverter is true. converter must then be non-null,
            // since the null-forgiving call would otherwise throw.
            if (resolveConverter && !converter!.CanConvert(type))
                throw new InvalidOperationException(string.Format(Resources.Messages.ge(), converter.GetType(), type));

            // A factory is expanded into a concrete converter for the requested type. A factory
            // that returns null, or returns another factory, is rejected, because metadata needs a
            // converter that handles the type directly.
            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                if (converter is null || converter is JsonConverterFactory)
                    throw new InvalidOperationException(string.Format(Resources.Messages.gF(), factory.GetType()));
            }

            return converter;
        }

        /// <summary>
        /// TryGetTypeInfo makes this return null for a type the options cannot resolve, where a
        /// direct lookup would throw.
        /// </summary>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            JsonTypeInfo? info;
            Options.TryGetTypeInfo(type, out info);
            return info;
        }

        /// <summary>
        /// Only exact type matches are answered, so related shapes fall through to null. For
        /// example, List&lt;long&gt; returns null while long[] gets array metadata, and a nullable
        /// int is not matched although int is. Returning null lets the options treat the type as
        /// unknown to this resolver.
        /// </summary>
        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(bool))
                return CreateBooleanInfo(options);
            if (type == typeof(decimal))
                return CreateDecimalInfo(options);
            if (type == typeof(System.Nullable<decimal>))
                return CreateNullableDecimalInfo(options);
            if (type == typeof(CloseAllocation))
                return CreateCloseAllocationInfo(options);
            if (type == typeof(CloseAllocation[]))
                return CreateCloseAllocationArrayInfo(options);
            if (type == typeof(BracketOrder))
                return CreateOrderEntryLinkInfo(options);
            if (type == typeof(BracketOrder[]))
                return CreateAlpacaOrderEntryLinkArrayInfo(options);
            if (type == typeof(TradeStateSnapshot))
                return CreateLinkStoreSnapshotInfo(options);
            if (type == typeof(OrderRecord))
                return CreateSnapshotTypeInfo(options);
            if (type == typeof(OrderRecord[]))
                return CreateAlpacaOrderRecordArrayInfo(options);
            if (type == typeof(OrderFill))
                return CreateOwnedEntryRefInfo(options);
            if (type == typeof(OrderFill[]))
                return CreateOwnedEntryRefArrayInfo(options);
            if (type == typeof(CloseOrderRecord))
                return CreatePendingCloseFollowUpInfo(options);
            if (type == typeof(CloseOrderRecord[]))
                return CreatePendingCloseFollowUpArrayInfo(options);
            if (type == typeof(PositionCloseRecord))
                return CreateRestorableProtectionInfo(options);
            if (type == typeof(PositionCloseRecord[]))
                return CreateRestorableProtectionArrayInfo(options);
            if (type == typeof(System.Collections.Generic.Dictionary<string, long[]>))
                return CreateStringInt64ArrayDictionaryInfo(options);
            if (type == typeof(int))
                return CreateInt32Info(options);
            if (type == typeof(long))
                return CreateInt64Info(options);
            if (type == typeof(System.Nullable<long>))
                return CreateNullableInt64Info(options);
            if (type == typeof(long[]))
                return CreateLongArrayTypeInfo(options);
            if (type == typeof(string))
                return CreateStringTypeInfo(options);

            return null;
        }

        private JsonTypeInfo<long[]> CreateLongArrayTypeInfo(JsonSerializerOptions options)
        {
            JsonTypeInfo<long[]>? info;
            // A converter registered for long[] takes over all handling. Otherwise collection
            // metadata is built with no ObjectCreator and with WriteLongArray as the direct
            // serialization handler.
            if (!TryCreateTypeInfo<long[]>(options, out info))
            {
                var values = new JsonCollectionInfoValues<long[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = WriteLongArray
                };
                info = JsonMetadataServices.CreateArrayInfo<long>(options, values);
                // A null NumberHandling sets no per-type number rule on the array metadata.
                info.NumberHandling = null;
            }

            info.OriginatingResolver = this;
            return info;
        }

        /// <summary>
        /// A null array is written as a JSON null token. Otherwise the elements are written in
        /// index order, so { 3, -1 } becomes [3,-1].
        /// </summary>
        private void WriteLongArray(Utf8JsonWriter w, long[]? value)
        {
            if (value != null)
            {
                w.WriteStartArray();
                for (int i = 0; i < value.Length; i++)
                {
                    w.WriteNumberValue(value[i]);
                }
                w.WriteEndArray();
            }
            else
            {
                w.WriteNullValue();
            }
        }

        /// <summary>
        /// defaultOptions must be assigned before defaultContext is built, because the context's
        /// options are a copy of it. The property names are encoded once here so later writes can
        /// reuse the escaped form.
        /// </summary>
        static OrderJsonContext()
        {
            // WriteIndented = false gives compact output, and this setting carries into the copy
            // given to Default.
            defaultOptions = new JsonSerializerOptions(){WriteIndented = false};
            // Default gets its own options instance rather than defaultOptions itself, so settings
            // changed on one are not seen through the other.
            defaultContext = new OrderJsonContext(new JsonSerializerOptions(defaultOptions));
            // Each static name is encoded from a resource string. Encoding escapes the text once
            // up front rather than on every write.
            closeOrderIdName = JsonEncodedText.Encode(Resources.Messages.he());
            encodedPropertyName02 = JsonEncodedText.Encode(Resources.Messages.hF());
            entryOrderIdName = JsonEncodedText.Encode(Resources.Messages.hf());
            encodedName04 = JsonEncodedText.Encode(Resources.Messages.hG());
            symbolIdName = JsonEncodedText.Encode(Resources.Messages.hg());
            symbolName = JsonEncodedText.Encode(Resources.Messages.Gz());
            encodedName07 = JsonEncodedText.Encode(Resources.Messages.hH());
            encodedLabel = JsonEncodedText.Encode(Resources.Messages.hh());
            commentName = JsonEncodedText.Encode(Resources.Messages.hI());
            closeAllocationsName = JsonEncodedText.Encode(Resources.Messages.hi());
            closeOrderIdsName = JsonEncodedText.Encode(Resources.Messages.hJ());
            createdTicksName = JsonEncodedText.Encode(Resources.Messages.hj());
            encodedName13 = JsonEncodedText.Encode(Resources.Messages.hK());
            encodedName14 = JsonEncodedText.Encode(Resources.Messages.hk());
            encodedName15 = JsonEncodedText.Encode(Resources.Messages.hL());
            encodedName16 = JsonEncodedText.Encode(Resources.Messages.hl());
            encodedName17 = JsonEncodedText.Encode(Resources.Messages.hM());
            encodedName18 = JsonEncodedText.Encode(Resources.Messages.hm());
            encodedName19 = JsonEncodedText.Encode(Resources.Messages.hN());
            encodedAlpacaOrderId = JsonEncodedText.Encode(Resources.Messages.hn());
            encodedName21 = JsonEncodedText.Encode(Resources.Messages.hO());
            encodedLinkedEntryOrderId = JsonEncodedText.Encode(Resources.Messages.ho());
            encodedName23 = JsonEncodedText.Encode(Resources.Messages.hP());
            encodedName24 = JsonEncodedText.Encode(Resources.Messages.hp());
            encodedIsClosingOrder = JsonEncodedText.Encode(Resources.Messages.hQ());
            encodedIsProtectiveOrder = JsonEncodedText.Encode(Resources.Messages.hq());
            encodedName27 = JsonEncodedText.Encode(Resources.Messages.hR());
            encodedName28 = JsonEncodedText.Encode(Resources.Messages.hr());
            encodedFilledQuantity = JsonEncodedText.Encode(Resources.Messages.hS());
            encodedIsTerminal = JsonEncodedText.Encode(Resources.Messages.hs());
            encodedNameA = JsonEncodedText.Encode(Resources.Messages.hT());
            encodedNameB = JsonEncodedText.Encode(Resources.Messages.ht());
            closeAlpacaOrderIdName = JsonEncodedText.Encode(Resources.Messages.hU());
            closingSideName = JsonEncodedText.Encode(Resources.Messages.hu());
            encodedNameE = JsonEncodedText.Encode(Resources.Messages.hV());
            encodedNameF = JsonEncodedText.Encode(Resources.Messages.hv());
            encodedNameG = JsonEncodedText.Encode(Resources.Messages.hW());
            encodedNameH = JsonEncodedText.Encode(Resources.Messages.hw());
            encodedNameI = JsonEncodedText.Encode(Resources.Messages.hX());
            clientOrderIdName = JsonEncodedText.Encode(Resources.Messages.hx());
            encodedNameK = JsonEncodedText.Encode(Resources.Messages.hY());
            allocatedCloseVolumeName = JsonEncodedText.Encode(Resources.Messages.hy());
            encodedNameM = JsonEncodedText.Encode(Resources.Messages.hZ());
            encodedNameN = JsonEncodedText.Encode(Resources.Messages.hz());
            encodedNameO = JsonEncodedText.Encode(Resources.Messages.IA());
        }
    }
}
