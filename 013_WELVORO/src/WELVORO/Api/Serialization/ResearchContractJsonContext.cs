/*
 * Supplies the System.Text.Json metadata for the public properties of CTraderComparisonResultRow,
 * as one part of the partial ResearchContractJsonContext.
 * CreateCTraderComparisonResultRowProperties takes serializer options and fills one
 * JsonPropertyInfoValues record per property. Each record holds static getter and setter delegates
 * that cast the boxed object to the row type. JsonMetadataServices.CreatePropertyInfo turns each
 * record into a JsonPropertyInfo bound to those options. Names, converters, ignore rules and
 * number handling are left null in every record, so the options decide them. Only Candidate and
 * ExchangeStrategyId are marked non-nullable for both reading and writing.
 */
using System.Text.Json;
using System;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using WELVORO.Api.Models;
namespace WELVORO.Api.Serialization
{
    public partial class ResearchContractJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Every CreatePropertyInfo call below receives this same options instance, so naming
        /// policy, converter lookup and ignore defaults are all resolved against it. The method
        /// uses only locals and static lambdas and builds a new array on each call. Two calls with
        /// different options therefore give two independent sets of metadata that share no state.
        /// </summary>
        private static JsonPropertyInfo[] CreateCTraderComparisonResultRowProperties(JsonSerializerOptions options)
        {
            // The size 29 must equal the number of blocks that follow, indexes 0 to 28. If a
            // property is added to the row without growing this size, the extra assignment throws
            // IndexOutOfRangeException. If the size is grown without adding a block, the unfilled
            // slot stays null. Slots are filled in declaration order, which is also the order in
            // which the properties are written unless an order attribute applies.
            JsonPropertyInfo[] props = new JsonPropertyInfo[29];
            // Candidate is a string that the static lambdas read and assign after casting the
            // boxed object to CTraderComparisonResultRow, so passing any other object type throws
            // InvalidCastException. JsonPropertyName is null, so the JSON key is the CLR name run
            // through the options' naming policy. With no policy the key stays Candidate; with a
            // camel-case policy it becomes candidate.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).Candidate,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).Candidate = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.Candidate),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.Candidate), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Type.EmptyTypes, null),
            };
            // Converter is null, so the string converter comes from the options' normal lookup for
            // typeof(string), including any custom converter registered there for strings.
            props[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Marks Candidate's getter as never returning null. When the options enable
            // RespectNullableAnnotations, serializing a row whose Candidate is null fails instead
            // of emitting a JSON null.
            props[0].IsGetNullable = false;
            // Applies the same rule to reading: with those annotations respected, a JSON null for
            // Candidate is rejected instead of being stored. Without that option both flags are
            // inert, and value! in the setter only silences the compiler's nullable warning; it
            // does not stop a null at run time.
            props[0].IsSetNullable = false;
            // AttributeProviderFactory runs only when attributes are asked for. It looks the
            // property up by name and requires an exact string return type, no index parameters,
            // and DeclaredOnly. A property of the same name that is inherited from a base class
            // therefore yields null instead of a PropertyInfo. The same lookup pattern is repeated
            // in every block below with each property's own type.
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeStandard,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeStandard = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeStandard),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeStandard), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Type.EmptyTypes, null),
            };
            // No IsGetNullable or IsSetNullable follows this entry, so ExchangeStandard keeps the
            // default treatment for a reference type: a null value is written as JSON null and
            // read back as null.
            props[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // The getter and setter are static lambdas, so they cannot capture locals or the
            // context instance. Each delegate works purely on the object passed in, which lets the
            // metadata be reused across any number of rows.
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeDealsDirection,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeDealsDirection = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeDealsDirection),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeDealsDirection), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Type.EmptyTypes, null),
            };
            // Stored at index 2, so ExchangeDealsDirection is written third, directly after
            // ExchangeStandard.
            props[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            // Drawdown is typed as a string here, so it reads and writes a JSON string token, and
            // a bare JSON number in this position fails to bind. The numeric drawdown value on
            // this row is ExchangeMaxDrawdownPercent, further down.
            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).Drawdown,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).Drawdown = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.Drawdown),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.Drawdown), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Type.EmptyTypes, null),
            };
            // Like the other string entries after Candidate, Drawdown gets no nullability flags,
            // so it may be null in either direction.
            props[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            // ExchangeNetProfit is decimal?, so the setter assigns value without the
            // null-forgiving mark. A JSON null leaves HasValue false. A value such as 1250.75
            // round-trips digit for digit because decimal stores base-ten digits rather than a
            // binary fraction.
            var info4 = new JsonPropertyInfoValues<decimal?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeNetProfit,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeNetProfit = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeNetProfit),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeNetProfit), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(decimal?), global::System.Type.EmptyTypes, null),
            };
            // NumberHandling is null, so the options alone decide whether a quoted number such as
            // "1250.75" is accepted. Under strict handling a string token here fails to
            // deserialize.
            props[4] = JsonMetadataServices.CreatePropertyInfo<decimal?>(options, info4);
            // ExchangePnl is a second nullable decimal. Under the options' DefaultIgnoreCondition
            // a null here is written as "ExchangePnl": null, unless that condition is set to skip
            // nulls when writing.
            var info5 = new JsonPropertyInfoValues<decimal?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangePnl,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangePnl = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangePnl),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangePnl), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(decimal?), global::System.Type.EmptyTypes, null),
            };
            // Index 5: ExchangePnl is written after ExchangeNetProfit and before
            // ExchangePnlPercent.
            props[5] = JsonMetadataServices.CreatePropertyInfo<decimal?>(options, info5);
            // The value is carried exactly as stored, so whether 12.5 means twelve and a half
            // percent or a fraction is settled by whatever fills the row, not by this metadata.
            // With a camel-case policy the key becomes exchangePnlPercent.
            var info6 = new JsonPropertyInfoValues<decimal?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangePnlPercent,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangePnlPercent = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangePnlPercent),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangePnlPercent), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(decimal?), global::System.Type.EmptyTypes, null),
            };
            // Bound as decimal?, so the options' converter for nullable decimal handles the null
            // check and delegates non-null values to the decimal converter.
            props[6] = JsonMetadataServices.CreatePropertyInfo<decimal?>(options, info6);
            // ExchangePositionVolume is decimal?, so fractional volumes such as 0.015 are kept
            // exactly, and a JSON null is stored as no value instead of zero.
            var info7 = new JsonPropertyInfoValues<decimal?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangePositionVolume,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangePositionVolume = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangePositionVolume),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangePositionVolume), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(decimal?), global::System.Type.EmptyTypes, null),
            };
            // Index 7, the fifth consecutive decimal? entry after ExchangeNetProfit, ExchangePnl,
            // ExchangePnlPercent and this one's predecessor.
            props[7] = JsonMetadataServices.CreatePropertyInfo<decimal?>(options, info7);
            // ExchangeProfitFactor is decimal?, so a JSON value like 1.85 binds directly. A
            // missing key leaves whatever value the row already had after construction, because
            // the setter is only called for keys that are present.
            var info8 = new JsonPropertyInfoValues<decimal?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeProfitFactor,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeProfitFactor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeProfitFactor),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeProfitFactor), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(decimal?), global::System.Type.EmptyTypes, null),
            };
            // Created with the same options as the other entries, so a naming policy change
            // affects this key exactly as it does every other key.
            props[8] = JsonMetadataServices.CreatePropertyInfo<decimal?>(options, info8);
            // ExchangeMaxDrawdownPercent is the numeric drawdown field, as a nullable decimal, in
            // contrast with the string-typed Drawdown at index 3.
            var info9 = new JsonPropertyInfoValues<decimal?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeMaxDrawdownPercent,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeMaxDrawdownPercent = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeMaxDrawdownPercent),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeMaxDrawdownPercent), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(decimal?), global::System.Type.EmptyTypes, null),
            };
            // Index 9 of 29; entries through index 13 are all decimal?.
            props[9] = JsonMetadataServices.CreatePropertyInfo<decimal?>(options, info9);
            // ExchangeAnnualReturnPercent is decimal?. A JSON number with an exponent, such as
            // 1.2E1, is still read as 12 because the decimal converter parses exponent notation.
            var info10 = new JsonPropertyInfoValues<decimal?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeAnnualReturnPercent,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeAnnualReturnPercent = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeAnnualReturnPercent),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeAnnualReturnPercent), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(decimal?), global::System.Type.EmptyTypes, null),
            };
            // No custom converter is set for this entry, so changing its number format means
            // registering a converter on the options rather than editing this block.
            props[10] = JsonMetadataServices.CreatePropertyInfo<decimal?>(options, info10);
            // ExchangeAnnualProfit uses the same nullable decimal binding as ExchangeNetProfit.
            // The two are separate keys, and nothing here ties one value to the other.
            var info11 = new JsonPropertyInfoValues<decimal?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeAnnualProfit,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeAnnualProfit = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeAnnualProfit),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeAnnualProfit), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(decimal?), global::System.Type.EmptyTypes, null),
            };
            // Index 11, written between ExchangeAnnualReturnPercent and ExchangeRealCagrPercent.
            props[11] = JsonMetadataServices.CreatePropertyInfo<decimal?>(options, info11);
            // ExchangeRealCagrPercent is decimal?. The name is used exactly as declared for the
            // JSON key, so a camel-case policy gives exchangeRealCagrPercent.
            var info12 = new JsonPropertyInfoValues<decimal?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeRealCagrPercent,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeRealCagrPercent = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeRealCagrPercent),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeRealCagrPercent), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(decimal?), global::System.Type.EmptyTypes, null),
            };
            // As for every entry, IgnoreCondition and HasJsonInclude leave inclusion to the
            // options and to the property's public getter and setter.
            props[12] = JsonMetadataServices.CreatePropertyInfo<decimal?>(options, info12);
            // ExchangeRealAnnualProfit is the last decimal? in the run that started at index 4.
            // Its null and number rules are the same as ExchangeAnnualProfit's.
            var info13 = new JsonPropertyInfoValues<decimal?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeRealAnnualProfit,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeRealAnnualProfit = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeRealAnnualProfit),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeRealAnnualProfit), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(decimal?), global::System.Type.EmptyTypes, null),
            };
            // Index 13 ends the decimal block; the next two entries switch to int?.
            props[13] = JsonMetadataServices.CreatePropertyInfo<decimal?>(options, info13);
            // ExchangeCloseCount is int?, so only JSON integers in Int32 range bind. A fractional
            // value such as 3.5, or a number above 2147483647, fails to deserialize instead of
            // being rounded or clamped.
            var info14 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeCloseCount,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeCloseCount = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeCloseCount),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeCloseCount), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(int?), global::System.Type.EmptyTypes, null),
            };
            // Built with CreatePropertyInfo<int?>, whose generic type must match the
            // JsonPropertyInfoValues<int?> record above, or the call would not compile.
            props[14] = JsonMetadataServices.CreatePropertyInfo<int?>(options, info14);
            // ExchangeDealCount is a second nullable int with the same integer-only rule. A value
            // such as 42 round-trips as the JSON number 42, and null as JSON null.
            var info15 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeDealCount,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeDealCount = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeDealCount),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeDealCount), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(int?), global::System.Type.EmptyTypes, null),
            };
            // Index 15, after ExchangeCloseCount; the entries that follow return to strings.
            props[15] = JsonMetadataServices.CreatePropertyInfo<int?>(options, info15);
            // ExchangeLastStatus is a plain string with no nullability flags, so any JSON string,
            // including the empty string, or null is stored unchanged.
            var info16 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeLastStatus,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeLastStatus = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeLastStatus),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeLastStatus), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Type.EmptyTypes, null),
            };
            // The string converter escapes characters in the written value according to the
            // options' encoder setting.
            props[16] = JsonMetadataServices.CreatePropertyInfo<string>(options, info16);
            // ExchangeDialect is a string bound in the same way as ExchangeStandard: the name
            // comes from the naming policy, and null is allowed in both directions.
            var info17 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeDialect,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeDialect = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeDialect),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeDialect), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Type.EmptyTypes, null),
            };
            // Index 17; the next entry is the only bool? on the row.
            props[17] = JsonMetadataServices.CreatePropertyInfo<string>(options, info17);
            // ExchangeIsProfitable is bool?, so it accepts only JSON true, false or null. Tokens
            // such as "true" or 1 are rejected by the standard boolean converter.
            var info18 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeIsProfitable,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeIsProfitable = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeIsProfitable),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeIsProfitable), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(bool?), global::System.Type.EmptyTypes, null),
            };
            // Bound through CreatePropertyInfo<bool?>, so a null is written as JSON null rather
            // than false.
            props[18] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info18);
            // ExchangeDealsDirectionDetail is a free string, separate from the
            // ExchangeDealsDirection string at index 2, and each is read and written under its own
            // key.
            var info19 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeDealsDirectionDetail,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeDealsDirectionDetail = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeDealsDirectionDetail),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeDealsDirectionDetail), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Type.EmptyTypes, null),
            };
            // Index 19; the getter and setter touch only this property, so rows can be serialized
            // concurrently as long as each row object is not changed during the write.
            props[19] = JsonMetadataServices.CreatePropertyInfo<string>(options, info19);
            // ExchangeOpenOnlyCount is typed as a string, unlike the int? counts at indexes 14 and
            // 15. It therefore reads and writes a JSON string token, and a bare number here fails
            // to bind.
            var info20 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeOpenOnlyCount,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeOpenOnlyCount = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeOpenOnlyCount),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeOpenOnlyCount), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Type.EmptyTypes, null),
            };
            // Keeps the default reference-type nullability, so a row without this value is written
            // as "ExchangeOpenOnlyCount": null under the default ignore condition.
            props[20] = JsonMetadataServices.CreatePropertyInfo<string>(options, info20);
            // ExchangeFinancialState is a string, and whatever text the row holds is written as
            // is.
            var info21 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeFinancialState,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeFinancialState = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeFinancialState),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeFinancialState), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Type.EmptyTypes, null),
            };
            // Index 21, immediately followed by ExchangeFinancialIssues.
            props[21] = JsonMetadataServices.CreatePropertyInfo<string>(options, info21);
            // ExchangeFinancialIssues is a single string, not a collection, so a JSON array in
            // this position fails to deserialize.
            var info22 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeFinancialIssues,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeFinancialIssues = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeFinancialIssues),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeFinancialIssues), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Type.EmptyTypes, null),
            };
            // Index 22; the next entry returns to decimal? for one property.
            props[22] = JsonMetadataServices.CreatePropertyInfo<string>(options, info22);
            // ExchangeCommission is decimal?. A negative JSON number such as -3.25 is stored as
            // is, and the sign and magnitude are not checked here.
            var info23 = new JsonPropertyInfoValues<decimal?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeCommission,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeCommission = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeCommission),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeCommission), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(decimal?), global::System.Type.EmptyTypes, null),
            };
            // Index 23; its asset text lives in the separate string entry that follows.
            props[23] = JsonMetadataServices.CreatePropertyInfo<decimal?>(options, info23);
            // ExchangeCommissionAssetDetail is a string with default nullability, carried
            // independently of the ExchangeCommission number.
            var info24 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeCommissionAssetDetail,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeCommissionAssetDetail = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeCommissionAssetDetail),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeCommissionAssetDetail), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Type.EmptyTypes, null),
            };
            // Index 24; indexes 25 to 28 are the four strategy and version strings.
            props[24] = JsonMetadataServices.CreatePropertyInfo<string>(options, info24);
            // ExchangeStrategyLabel is a string with default nullability. Unlike
            // ExchangeStrategyId below, it gets no non-null flags.
            var info25 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeStrategyLabel,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeStrategyLabel = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeStrategyLabel),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeStrategyLabel), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Type.EmptyTypes, null),
            };
            // Index 25, written before ExchangeStrategyId.
            props[25] = JsonMetadataServices.CreatePropertyInfo<string>(options, info25);
            // ExchangeStrategyId is a string whose entry is marked non-nullable right after it is
            // created. It is the only property besides Candidate with that marking.
            var info26 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeStrategyId,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeStrategyId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeStrategyId),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeStrategyId), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Type.EmptyTypes, null),
            };
            // The flags can only be set after this call because they belong to the created
            // JsonPropertyInfo, not to the JsonPropertyInfoValues record.
            props[26] = JsonMetadataServices.CreatePropertyInfo<string>(options, info26);
            // With RespectNullableAnnotations on, writing a row whose ExchangeStrategyId is null
            // fails instead of emitting null.
            props[26].IsGetNullable = false;
            // With the same option on, a JSON null for ExchangeStrategyId is rejected on read. A
            // missing key is a separate case, and this flag does not govern it.
            props[26].IsSetNullable = false;
            // ExchangeStrategyVariant is a string with default nullability, bound the same way as
            // ExchangeStrategyLabel.
            var info27 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeStrategyVariant,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeStrategyVariant = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeStrategyVariant),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeStrategyVariant), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Type.EmptyTypes, null),
            };
            // Index 27; one slot remains.
            props[27] = JsonMetadataServices.CreatePropertyInfo<string>(options, info27);
            // ExchangeVersion is the last property, a string with default nullability and a key
            // taken from its CLR name through the naming policy.
            var info28 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CTraderComparisonResultRow),
                Converter = null,
                Getter = static obj => ((CTraderComparisonResultRow)obj).ExchangeVersion,
                Setter = static (obj, value) => ((CTraderComparisonResultRow)obj).ExchangeVersion = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = nameof(CTraderComparisonResultRow.ExchangeVersion),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CTraderComparisonResultRow).GetProperty(nameof(CTraderComparisonResultRow.ExchangeVersion), global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Type.EmptyTypes, null),
            };
            // Index 28 is the final slot of the 29-element array, so every slot has now been
            // assigned exactly once.
            props[28] = JsonMetadataServices.CreatePropertyInfo<string>(options, info28);
            // Each returned entry is bound to the options passed in, so the array belongs with
            // that options instance and is not meant to be reused with a different one.
            return props;
        }
    }
}
