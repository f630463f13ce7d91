/*
 * Holds helpers for System.Text.Json metadata on OrderJsonContext, covering OrderRecord,
 * OrderFill, CloseOrderRecord and PositionCloseRecord. Small factory objects carry a
 * JsonSerializerOptions and hand it to static builders on OrderJsonContext, which return
 * JsonPropertyInfo arrays. ParameterFactories keeps static slots for delegates that yield
 * constructor-parameter descriptions. MetadataAccessors gives each listed property three members:
 * a getter that casts the boxed instance, a setter that always throws InvalidOperationException,
 * and a reflection lookup. Its Create methods unpack a positional object[] into a constructor, so
 * through these accessors values can only be supplied at construction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

#pragma warning disable CS0162 // Unreachable code detected.
#pragma warning disable CS0219 // Variable assigned but never used.
#pragma warning disable IDE0060 // Remove unused parameter.

namespace Orders
{
    internal sealed partial class OrderJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Carries the options for one property-array build. Options must be assigned before
        /// BuildEntryProperties runs, because the returned array depends only on this field; a null
        /// field is passed on as null.
        /// </summary>
        private sealed class EntryPropertyFactory
        {
            public JsonSerializerOptions Options;
            /// <summary>
            /// Calls BuildOwnedEntryRefProperties again on every invocation and returns its array
            /// directly, so this object keeps no copy of the result.
            /// </summary>
            internal JsonPropertyInfo[] BuildEntryProperties(JsonSerializerContext context) { return OrderJsonContext.BuildOwnedEntryRefProperties(Options); }
        }

        /// <summary>
        /// Same shape as EntryPropertyFactory: assign Options first, then BuildProtectionProperties
        /// returns what BuildPendingCloseFollowUpProperties builds from it.
        /// </summary>
        private sealed class ProtectionPropertyFactory
        {
            public JsonSerializerOptions Options;
            internal JsonPropertyInfo[] BuildProtectionProperties(JsonSerializerContext context) { return OrderJsonContext.BuildPendingCloseFollowUpProperties(Options); }
        }

        /// <summary>
        /// Same shape as the factories above, routed to CreateRestorableProtectionProperties; the
        /// result again depends only on Options.
        /// </summary>
        private sealed class CloseEntryPropertyFactory
        {
            public JsonSerializerOptions Options;
            internal JsonPropertyInfo[] BuildCloseEntryProperties(JsonSerializerContext context) { return OrderJsonContext.CreateRestorableProtectionProperties(Options); }
        }

        /// <summary>
        /// Same shape, routed to CreateCloseAllocationProperties; nothing is cached between calls.
        /// </summary>
        private sealed class EntryFillPropertyFactory
        {
            public JsonSerializerOptions Options;
            internal JsonPropertyInfo[] BuildEntryFillProperties(JsonSerializerContext context) { return OrderJsonContext.CreateCloseAllocationProperties(Options); }
        }

        /// <summary>
        /// Same shape, routed to CreatePropertyInfos3, which receives the Options field as its sole
        /// argument.
        /// </summary>
        private sealed class OrderStatePropertyFactory
        {
            public JsonSerializerOptions Options;
            internal JsonPropertyInfo[] BuildOrderStateProperties(JsonSerializerContext context) { return OrderJsonContext.CreatePropertyInfos3(Options); }
        }

        /// <summary>
        /// Same shape, routed to CreatePropertyInfos; the builder named in the call decides the
        /// result, not the factory's name.
        /// </summary>
        private sealed class PositionClosePropertyFactory
        {
            public JsonSerializerOptions Options;
            internal JsonPropertyInfo[] BuildPositionCloseProperties(JsonSerializerContext context) { return OrderJsonContext.CreatePropertyInfos(Options); }
        }

        /// <summary>
        /// Same shape, routed to CreatePropertyInfos2; Options has to be set before the build call,
        /// as with the other six factories.
        /// </summary>
        private sealed class ProtectionEntryPropertyFactory
        {
            public JsonSerializerOptions Options;
            internal JsonPropertyInfo[] BuildProtectionEntryProperties(JsonSerializerContext context) { return OrderJsonContext.CreatePropertyInfos2(Options); }
        }

        /// <summary>
        /// Static slots for delegates that return JsonParameterInfoValues arrays, one array per
        /// constructor-bound type. Static reference fields start as null, so any caller has to
        /// check for null or assign first.
        /// </summary>
        private static class ParameterFactories
        {
            /// <summary>
            /// Paired with EntryFillParamsCache below; both start null and are independent fields,
            /// so setting one leaves the other unchanged.
            /// </summary>
            public static global::System.Func<JsonParameterInfoValues[]> EntryFillParams;
            public static global::System.Func<JsonParameterInfoValues[]> EntryFillParamsCache;
            /// <summary>
            /// Paired with OrderStateParamsCache, under the same rule as the EntryFill pair.
            /// </summary>
            public static global::System.Func<JsonParameterInfoValues[]> OrderStateParams;
            public static global::System.Func<JsonParameterInfoValues[]> OrderStateParamsCache;
            /// <summary>
            /// Paired with PositionCloseParamsCache, under the same rule as the pairs above.
            /// </summary>
            public static global::System.Func<JsonParameterInfoValues[]> PositionCloseParams;
            public static global::System.Func<JsonParameterInfoValues[]> PositionCloseParamsCache;
            /// <summary>
            /// The only slot in this class with no Cache partner.
            /// </summary>
            public static global::System.Func<JsonParameterInfoValues[]> ProtectionEntryParams;
        }

        private sealed partial class MetadataAccessors
        {
            /// <summary>
            /// Looks up, by name, a public or non-public instance property of OrderRecord whose
            /// type is decimal. The empty type array limits the match to non-indexed properties.
            /// The result is null when no property has that name and type, and a non-null
            /// PropertyInfo is returned as an attribute provider so its attributes can be read.
            /// </summary>
            internal global::System.Reflection.ICustomAttributeProvider GetOrderStateDecimalInfo()
            { return typeof(OrderRecord).GetProperty(Resources.Messages.hS(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Casts the boxed instance and reads IsTerminal. Passing anything other than an
            /// OrderRecord throws InvalidCastException, and passing null throws
            /// NullReferenceException.
            /// </summary>
            internal bool ReadIsTerminal(object obj) { return ((OrderRecord)obj).IsTerminal; }
            /// <summary>
            /// The setter for IsTerminal always throws InvalidOperationException, so the property
            /// cannot be written through this accessor set.
            /// </summary>
            internal void RejectIsTerminalWrite(object obj, bool value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            /// <summary>
            /// Same lookup as GetOrderStateDecimalInfo, but for a bool-typed property of
            /// OrderRecord.
            /// </summary>
            internal global::System.Reflection.ICustomAttributeProvider GetOrderStateBoolInfo() { return typeof(OrderRecord).GetProperty(Resources.Messages.hs(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Builds an OrderFill from positional arguments: slot 0 must hold a boxed long and
            /// slot 1 a boxed decimal. For example, { 42L, 1.5m } yields new OrderFill(42, 1.5m). A
            /// boxed int 42 in slot 0 throws InvalidCastException, because unboxing needs the exact
            /// type, and a null slot throws NullReferenceException.
            /// </summary>
            internal OrderFill CreateEntryFill(object[] args) { return new OrderFill((long)args[0], (decimal)args[1]); }
            /// <summary>
            /// The parameter types here (long, decimal) must stay in the same order as the casts in
            /// CreateEntryFill. GetConstructor returns null if OrderFill has no constructor with
            /// exactly these types.
            /// </summary>
            internal global::System.Reflection.ICustomAttributeProvider GetEntryFillConstructorInfo() { return typeof(OrderFill).GetConstructor(global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(long), typeof(decimal) }, null); }
            /// <summary>
            /// Reads OrderId from a boxed OrderFill, with the same cast rules as ReadIsTerminal.
            /// </summary>
            internal long ReadOrderId(object obj) { return ((OrderFill)obj).OrderId; }
            /// <summary>
            /// OrderId is read-only through these accessors; any write attempt throws.
            /// </summary>
            internal void RejectOrderIdWrite(object obj, long value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            /// <summary>
            /// Finds the long-typed OrderFill property under the resource-supplied name, or null if
            /// no property matches.
            /// </summary>
            internal global::System.Reflection.ICustomAttributeProvider GetOrderIdInfo() { return typeof(OrderFill).GetProperty(Resources.Messages.hT(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Reads FilledVolume as a decimal from a boxed OrderFill.
            /// </summary>
            internal decimal ReadFilledVolume(object obj) { return ((OrderFill)obj).FilledVolume; }
            internal void RejectFilledVolumeWrite(object obj, decimal value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            /// <summary>
            /// Finds the decimal-typed property of OrderFill, following the rules of the lookups
            /// above.
            /// </summary>
            internal global::System.Reflection.ICustomAttributeProvider GetFilledVolumeInfo() { return typeof(OrderFill).GetProperty(Resources.Messages.ht(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Returns a new, empty Dictionary with the default string comparer, so keys are
            /// matched ordinally and case-sensitively.
            /// </summary>
            internal System.Collections.Generic.Dictionary<string, long[]> CreateLongArrayMap() { return new global::System.Collections.Generic.Dictionary<string, long[]>(); }
            /// <summary>
            /// Builds a CloseOrderRecord from twelve positional arguments: 0 long, 1 string, 2
            /// long, 3 string, 4 int, 5 decimal, 6 OrderFill[], 7 PositionCloseRecord[], 8 long, 9
            /// bool, 10 decimal, 11 string. The string and array slots may hold null; a null in any
            /// value-type slot throws NullReferenceException. A boxed value of the wrong numeric
            /// type, such as an int in slot 8, throws InvalidCastException.
            /// </summary>
            internal CloseOrderRecord CreatePositionClose(object[] args) { return new CloseOrderRecord((long)args[0], (string)args[1], (long)args[2], (string)args[3], (int)args[4], (decimal)args[5], (OrderFill[])args[6], (PositionCloseRecord[])args[7], (long)args[8], (bool)args[9], (decimal)args[10], (string)args[11]); }
            /// <summary>
            /// The twelve types must match CreatePositionClose slot for slot, so a change to one
            /// requires the same change to the other. A mismatch makes this lookup return null even
            /// while construction still works.
            /// </summary>
            internal global::System.Reflection.ICustomAttributeProvider GetPositionCloseConstructorInfo() { return typeof(CloseOrderRecord).GetConstructor(global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(long), typeof(string), typeof(long), typeof(string), typeof(int), typeof(decimal), typeof(OrderFill[]), typeof(PositionCloseRecord[]), typeof(long), typeof(bool), typeof(decimal), typeof(string) }, null); }
            /// <summary>
            /// Reads CloseOrderId as a long, with the same cast rules as the other getters.
            /// </summary>
            internal long ReadCloseOrderId2(object obj) { return ((CloseOrderRecord)obj).CloseOrderId; }
            internal void RejectCloseOrderIdWrite(object obj, long value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            internal global::System.Reflection.ICustomAttributeProvider GetCloseOrderIdInfo() { return typeof(CloseOrderRecord).GetProperty(Resources.Messages.he(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Reads CloseAlpacaOrderId as a string. The result may be null without any exception
            /// here, unlike the value-typed getters.
            /// </summary>
            internal string ReadCloseAlpacaOrderId(object obj) { return ((CloseOrderRecord)obj).CloseAlpacaOrderId; }
            internal void RejectCloseAlpacaOrderIdWrite(object obj, string value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            internal global::System.Reflection.ICustomAttributeProvider GetCloseAlpacaOrderIdInfo() { return typeof(CloseOrderRecord).GetProperty(Resources.Messages.hU(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Reads SymbolId as a long from a CloseOrderRecord.
            /// </summary>
            internal long ReadSymbolId2(object obj) { return ((CloseOrderRecord)obj).SymbolId; }
            internal void RejectSymbolIdWrite(object obj, long value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            internal global::System.Reflection.ICustomAttributeProvider GetSymbolIdInfo2() { return typeof(CloseOrderRecord).GetProperty(Resources.Messages.hg(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Reads Symbol as a string from a CloseOrderRecord.
            /// </summary>
            internal string ReadSymbol2(object obj) { return ((CloseOrderRecord)obj).Symbol; }
            internal void RejectSymbolWrite(object obj, string value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            internal global::System.Reflection.ICustomAttributeProvider GetSymbolInfo2() { return typeof(CloseOrderRecord).GetProperty(Resources.Messages.Gz(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// ClosingSide is read as a plain int. No range is checked here, so any int stored on
            /// the record is returned unchanged.
            /// </summary>
            internal int ReadClosingSide(object obj) { return ((CloseOrderRecord)obj).ClosingSide; }
            internal void RejectClosingSideWrite(object obj, int value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            internal global::System.Reflection.ICustomAttributeProvider GetClosingSideInfo() { return typeof(CloseOrderRecord).GetProperty(Resources.Messages.hu(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Reads HolderBeforeClose as a decimal from a CloseOrderRecord.
            /// </summary>
            internal decimal ReadHolderBeforeClose(object obj) { return ((CloseOrderRecord)obj).HolderBeforeClose; }
            internal void RejectHolderBeforeCloseWrite(object obj, decimal value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            internal global::System.Reflection.ICustomAttributeProvider GetHolderBeforeCloseInfo() { return typeof(CloseOrderRecord).GetProperty(Resources.Messages.hV(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Returns the Entries array exactly as the property yields it, including null.
            /// </summary>
            internal OrderFill[] ReadEntries(object obj) { return ((CloseOrderRecord)obj).Entries; }
            internal void RejectEntriesWrite(object obj, OrderFill[] value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            internal global::System.Reflection.ICustomAttributeProvider GetEntriesInfo() { return typeof(CloseOrderRecord).GetProperty(Resources.Messages.hv(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(OrderFill[]), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Returns the RestorableProtections array exactly as the property yields it; its
            /// elements are PositionCloseRecord values, which CreateProtectionEntry builds.
            /// </summary>
            internal PositionCloseRecord[] ReadRestorableProtections(object obj) { return ((CloseOrderRecord)obj).RestorableProtections; }
            internal void RejectRestorableProtectionsWrite(object obj, PositionCloseRecord[] value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            internal global::System.Reflection.ICustomAttributeProvider GetRestorableProtectionsInfo() { return typeof(CloseOrderRecord).GetProperty(Resources.Messages.hW(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(PositionCloseRecord[]), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// CreatedTicks is read as a raw long; this getter does not convert it to a date.
            /// </summary>
            internal long ReadCreatedTicks(object obj) { return ((CloseOrderRecord)obj).CreatedTicks; }
            internal void RejectCreatedTicksWrite(object obj, long value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            internal global::System.Reflection.ICustomAttributeProvider GetCreatedTicksInfo() { return typeof(CloseOrderRecord).GetProperty(Resources.Messages.hj(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Reads IsAccountWideClose as a bool.
            /// </summary>
            internal bool ReadIsAccountWideClose(object obj) { return ((CloseOrderRecord)obj).IsAccountWideClose; }
            internal void RejectIsAccountWideCloseWrite(object obj, bool value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            internal global::System.Reflection.ICustomAttributeProvider GetIsAccountWideCloseInfo() { return typeof(CloseOrderRecord).GetProperty(Resources.Messages.hw(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Reads OutsideSharesBeforeClose as a decimal from a CloseOrderRecord.
            /// </summary>
            internal decimal ReadOutsideSharesBeforeClose(object obj) { return ((CloseOrderRecord)obj).OutsideSharesBeforeClose; }
            internal void RejectOutsideSharesBeforeCloseWrite(object obj, decimal value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            internal global::System.Reflection.ICustomAttributeProvider GetOutsideSharesBeforeCloseInfo() { return typeof(CloseOrderRecord).GetProperty(Resources.Messages.hX(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Reads ClientOrderId as a string; the lookup below is the last one for
            /// CloseOrderRecord.
            /// </summary>
            internal string ReadClientOrderId(object obj) { return ((CloseOrderRecord)obj).ClientOrderId; }
            internal void RejectClientOrderIdWrite(object obj, string value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            internal global::System.Reflection.ICustomAttributeProvider GetClientOrderIdInfo() { return typeof(CloseOrderRecord).GetProperty(Resources.Messages.hx(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Builds a PositionCloseRecord from six slots: 0 long, 1 decimal, 2 decimal, 3 and 4
            /// decimal?, 5 bool. Slots 3 and 4 accept null, which becomes a null decimal?, or a
            /// boxed decimal. For example, { 7L, 10m, 4m, null, 12.5m, false } gives a StopLoss
            /// argument of null and a TakeProfit argument of 12.5. A null in slots 0, 1, 2 or 5
            /// throws NullReferenceException.
            /// </summary>
            internal PositionCloseRecord CreateProtectionEntry(object[] args) { return new PositionCloseRecord((long)args[0], (decimal)args[1], (decimal)args[2], (decimal?)args[3], (decimal?)args[4], (bool)args[5]); }
            /// <summary>
            /// The six parameter types must stay aligned with the casts in CreateProtectionEntry,
            /// including the two nullable decimals at positions 3 and 4.
            /// </summary>
            internal global::System.Reflection.ICustomAttributeProvider GetProtectionEntryConstructorInfo() { return typeof(PositionCloseRecord).GetConstructor(global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(long), typeof(decimal), typeof(decimal), typeof(decimal?), typeof(decimal?), typeof(bool) }, null); }
            /// <summary>
            /// Reads EntryOrderId as a long from a PositionCloseRecord.
            /// </summary>
            internal long ReadEntryOrderId2(object obj) { return ((PositionCloseRecord)obj).EntryOrderId; }
            internal void RejectEntryOrderIdWrite(object obj, long value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            internal global::System.Reflection.ICustomAttributeProvider GetEntryOrderIdInfo2() { return typeof(PositionCloseRecord).GetProperty(Resources.Messages.hf(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Reads RemainingVolumeBeforeClose as a decimal.
            /// </summary>
            internal decimal ReadRemainingVolumeBeforeClose(object obj) { return ((PositionCloseRecord)obj).RemainingVolumeBeforeClose; }
            internal void RejectRemainingVolumeBeforeCloseWrite(object obj, decimal value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            internal global::System.Reflection.ICustomAttributeProvider GetRemainingVolumeBeforeCloseInfo() { return typeof(PositionCloseRecord).GetProperty(Resources.Messages.hY(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Reads AllocatedCloseVolume as a decimal.
            /// </summary>
            internal decimal ReadAllocatedCloseVolume(object obj) { return ((PositionCloseRecord)obj).AllocatedCloseVolume; }
            internal void RejectAllocatedCloseVolumeWrite(object obj, decimal value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            internal global::System.Reflection.ICustomAttributeProvider GetAllocatedCloseVolumeInfo() { return typeof(PositionCloseRecord).GetProperty(Resources.Messages.hy(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Returns StopLoss as a decimal? that may be null; the getter does not replace a null
            /// with a default.
            /// </summary>
            internal decimal? ReadStopLoss(object obj) { return ((PositionCloseRecord)obj).StopLoss; }
            internal void RejectStopLossWrite(object obj, decimal? value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            /// <summary>
            /// The lookup passes typeof(decimal?), so it only matches a property declared as a
            /// nullable decimal. A plain decimal property with the same name would not match, and
            /// the lookup would return null.
            /// </summary>
            internal global::System.Reflection.ICustomAttributeProvider GetStopLossInfo() { return typeof(PositionCloseRecord).GetProperty(Resources.Messages.hZ(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal?), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Returns TakeProfit as a decimal?, passing null through as StopLoss does.
            /// </summary>
            internal decimal? ReadTakeProfit(object obj) { return ((PositionCloseRecord)obj).TakeProfit; }
            internal void RejectTakeProfitWrite(object obj, decimal? value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            internal global::System.Reflection.ICustomAttributeProvider GetTakeProfitInfo() { return typeof(PositionCloseRecord).GetProperty(Resources.Messages.hz(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal?), global::System.Array.Empty<global::System.Type>(), null); }
            /// <summary>
            /// Reads ResizeAfterOutsideTrade as a bool.
            /// </summary>
            internal bool ReadResizeAfterOutsideTrade(object obj) { return ((PositionCloseRecord)obj).ResizeAfterOutsideTrade; }
            internal void RejectResizeAfterOutsideTradeWrite(object obj, bool value) { throw new global::System.InvalidOperationException(global::Resources.Messages.OT()); }
            /// <summary>
            /// The last of the per-property lookups: a bool-typed property of PositionCloseRecord,
            /// or null if none has that name.
            /// </summary>
            internal global::System.Reflection.ICustomAttributeProvider GetResizeAfterOutsideTradeInfo() { return typeof(PositionCloseRecord).GetProperty(Resources.Messages.IA(), global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null); }
        }
    }
}
