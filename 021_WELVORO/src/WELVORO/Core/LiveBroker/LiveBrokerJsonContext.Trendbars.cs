/*
 * Supplies System.Text.Json source-generated metadata for the trendbars request and response
 * types. For each type it builds one property descriptor per member, with getter and setter
 * delegates, so the serializer never reflects over the members at run time. The request also gets
 * a hand-rolled writer and a constructor-parameter table. The response's type info is built
 * lazily, cached, and created through its three-argument constructor. The property arrays and
 * parameter tables describe the same members in the same order, so any member added or reordered
 * has to change both.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace WELVORO.Core.LiveBroker;

public partial class LiveBrokerJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
	/// <summary>
	/// Builds five property descriptors for the request against the given options. The serializer
	/// calls it lazily, when it first needs the member list, and not when the context is
	/// constructed.
	/// </summary>
	private static JsonPropertyInfo[] LiveBrokerTrendbarsRequestPropInit(JsonSerializerOptions A_0)
	{
		// The index of each slot matches the Position of the same member in
		// LiveBrokerTrendbarsRequestCtorParamInit, and the order in which
		// Serialize_LiveBrokerTrendbarsRequest writes the members.
		JsonPropertyInfo[] array = new JsonPropertyInfo[5];
		// Converter, NumberHandling and IgnoreCondition are null, so the long is read and written
		// with the options' default handling, and the member is never skipped.
		JsonPropertyInfoValues<long> obj = new JsonPropertyInfoValues<long>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(LiveBrokerTrendbarsRequest),
			Converter = null,
			Getter = (obj) => ((LiveBrokerTrendbarsRequest)obj).SymbolId,
			Setter = delegate(object obj, long value)
			{
				((LiveBrokerTrendbarsRequest)obj).SymbolId = value;
			},
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "SymbolId",
			JsonPropertyName = null,
			AttributeProviderFactory = () => typeof(LiveBrokerTrendbarsRequest).GetProperty("SymbolId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.NonPublic)
		};
		array[0] = JsonMetadataServices.CreatePropertyInfo(A_0, obj);
		// The member is registered under the name "ProtoOaPeriod" while its getter and setter use
		// the Period property. The constructor parameter at position 1 uses the same name, which
		// lets the deserializer pair them.
		JsonPropertyInfoValues<int> obj2 = new JsonPropertyInfoValues<int>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(LiveBrokerTrendbarsRequest),
			Converter = null,
			Getter = (obj) => ((LiveBrokerTrendbarsRequest)obj).Period,
			Setter = delegate(object obj, int value)
			{
				((LiveBrokerTrendbarsRequest)obj).Period = value;
			},
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "ProtoOaPeriod",
			JsonPropertyName = null,
			AttributeProviderFactory = () => typeof(LiveBrokerTrendbarsRequest).GetProperty("Period", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.NonPublic)
		};
		array[1] = JsonMetadataServices.CreatePropertyInfo(A_0, obj2);
		JsonPropertyInfoValues<long> obj3 = new JsonPropertyInfoValues<long>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(LiveBrokerTrendbarsRequest),
			Converter = null,
			Getter = (obj) => ((LiveBrokerTrendbarsRequest)obj).FromTimestamp,
			Setter = delegate(object obj, long value)
			{
				((LiveBrokerTrendbarsRequest)obj).FromTimestamp = value;
			},
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "FromTimestamp",
			JsonPropertyName = null,
			AttributeProviderFactory = () => typeof(LiveBrokerTrendbarsRequest).GetProperty("FromTimestamp", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.NonPublic)
		};
		array[2] = JsonMetadataServices.CreatePropertyInfo(A_0, obj3);
		JsonPropertyInfoValues<long> obj4 = new JsonPropertyInfoValues<long>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(LiveBrokerTrendbarsRequest),
			Converter = null,
			Getter = (obj) => ((LiveBrokerTrendbarsRequest)obj).ToTimestamp,
			Setter = delegate(object obj, long value)
			{
				((LiveBrokerTrendbarsRequest)obj).ToTimestamp = value;
			},
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "ToTimestamp",
			JsonPropertyName = null,
			AttributeProviderFactory = () => typeof(LiveBrokerTrendbarsRequest).GetProperty("ToTimestamp", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.NonPublic)
		};
		array[3] = JsonMetadataServices.CreatePropertyInfo(A_0, obj4);
		// The PageSize property is registered as "TrendbarsPageSize". Renaming it in one place and
		// not in the parameter table at position 4 would break the pairing used on
		// deserialization.
		JsonPropertyInfoValues<int> obj5 = new JsonPropertyInfoValues<int>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(LiveBrokerTrendbarsRequest),
			Converter = null,
			Getter = (obj) => ((LiveBrokerTrendbarsRequest)obj).PageSize,
			Setter = delegate(object obj, int value)
			{
				((LiveBrokerTrendbarsRequest)obj).PageSize = value;
			},
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "TrendbarsPageSize",
			JsonPropertyName = null,
			AttributeProviderFactory = () => typeof(LiveBrokerTrendbarsRequest).GetProperty("PageSize", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.NonPublic)
		};
		array[4] = JsonMetadataServices.CreatePropertyInfo(A_0, obj5);
		return array;
	}

	/// <summary>
	/// This is the fast-path writer. It emits the five numbers directly, using the names held in
	/// cpj, cxw, cqg, cqh and csj, and bypasses the descriptor array.
	/// </summary>
	private void Serialize_LiveBrokerTrendbarsRequest(Utf8JsonWriter A_0, LiveBrokerTrendbarsRequest A_1)
	{
		// A null request is written as a JSON null instead of an empty object.
		if (A_1 == null)
		{
			A_0.WriteNullValue();
			return;
		}
		// Every member is a non-nullable number, so every property is always written, even when
		// its value is zero. A default request therefore comes out as five properties with the
		// value 0.
		A_0.WriteStartObject();
		A_0.WriteNumber(cpj, A_1.SymbolId);
		A_0.WriteNumber(cxw, A_1.Period);
		A_0.WriteNumber(cqg, A_1.FromTimestamp);
		A_0.WriteNumber(cqh, A_1.ToTimestamp);
		A_0.WriteNumber(csj, A_1.PageSize);
		A_0.WriteEndObject();
	}

	/// <summary>
	/// Describes the five request members as constructor-style parameters. IsMemberInitializer
	/// marks each one as a member set through an object initializer rather than as a real
	/// constructor argument.
	/// </summary>
	private static JsonParameterInfoValues[] LiveBrokerTrendbarsRequestCtorParamInit()
	{
		return new JsonParameterInfoValues[5]
		{
			new JsonParameterInfoValues
			{
				// This Name has to equal the PropertyName of the matching descriptor, and the
				// Position has to equal that descriptor's array index.
				Name = "SymbolId",
				ParameterType = typeof(long),
				Position = 0,
				IsNullable = false,
				IsMemberInitializer = true
			},
			new JsonParameterInfoValues
			{
				Name = "ProtoOaPeriod",
				ParameterType = typeof(int),
				Position = 1,
				IsNullable = false,
				IsMemberInitializer = true
			},
			new JsonParameterInfoValues
			{
				Name = "FromTimestamp",
				ParameterType = typeof(long),
				Position = 2,
				IsNullable = false,
				IsMemberInitializer = true
			},
			new JsonParameterInfoValues
			{
				Name = "ToTimestamp",
				ParameterType = typeof(long),
				Position = 3,
				IsNullable = false,
				IsMemberInitializer = true
			},
			new JsonParameterInfoValues
			{
				Name = "TrendbarsPageSize",
				ParameterType = typeof(int),
				Position = 4,
				IsNullable = false,
				IsMemberInitializer = true
			}
		};
	}

	/// <summary>
	/// Returns the cached type info in cmo. On first access it resolves the type info through
	/// Options and stores it, so later reads skip the lookup.
	/// </summary>
	public JsonTypeInfo<LiveBrokerTrendbarsResponse> LiveBrokerTrendbarsResponse => cmo ?? (cmo = (JsonTypeInfo<LiveBrokerTrendbarsResponse>)Options.GetTypeInfo(typeof(LiveBrokerTrendbarsResponse)));

	private JsonTypeInfo<LiveBrokerTrendbarsResponse> Create_LiveBrokerTrendbarsResponse(JsonSerializerOptions options)
	{
		// If the options carry a converter registered for this type, the library supplies the type
		// info for it and the metadata below is not built.
		if (!TryGetTypeInfoForRuntimeCustomConverter<LiveBrokerTrendbarsResponse>(options, out JsonTypeInfo<LiveBrokerTrendbarsResponse> val))
		{
			// ObjectCreator is null, so deserialization always goes through the (bool,
			// List<string>, long?) constructor. It passes the values in args by constructor
			// position, and the parameter table from LiveBrokerTrendbarsResponseCtorParamInit
			// defines that order.
			JsonObjectInfoValues<LiveBrokerTrendbarsResponse> objectInfo = new JsonObjectInfoValues<LiveBrokerTrendbarsResponse>
			{
				ObjectCreator = null,
				ObjectWithParameterizedConstructorCreator = (object[] args) => new LiveBrokerTrendbarsResponse((bool)args[0], (List<string>)args[1], (long?)args[2]),
				PropertyMetadataInitializer = _ => LiveBrokerTrendbarsResponsePropInit(options),
				ConstructorParameterMetadataInitializer = LiveBrokerTrendbarsResponseCtorParamInit,
				ConstructorAttributeProviderFactory = () => typeof(LiveBrokerTrendbarsResponse).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.NonPublic, null, new Type[3]
				{
					typeof(bool),
					typeof(List<string>),
					typeof(long?)
				}, null),
				SerializeHandler = Serialize_LiveBrokerTrendbarsResponse
			};
			// PropertyMetadataInitializer closes over options, so the property descriptors are
			// created with the same options as this type info.
			val = JsonMetadataServices.CreateObjectInfo<LiveBrokerTrendbarsResponse>(options, objectInfo);
			val.NumberHandling = null;
		}
		// Both branches stamp this context as the originating resolver, including the
		// custom-converter path.
		val.OriginatingResolver = this;
		return val;
	}

	/// <summary>
	/// Builds the response's three property descriptors. Their order (ErrorCodes, HasMore,
	/// NextCursor) differs from the constructor's argument order (bool, list, long?), so properties
	/// are matched to parameters by name, not by index.
	/// </summary>
	private static JsonPropertyInfo[] LiveBrokerTrendbarsResponsePropInit(JsonSerializerOptions A_0)
	{
		JsonPropertyInfo[] array = new JsonPropertyInfo[3];
		JsonPropertyInfoValues<List<string>> obj = new JsonPropertyInfoValues<List<string>>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(LiveBrokerTrendbarsResponse),
			Converter = null,
			Getter = (obj) => ((LiveBrokerTrendbarsResponse)obj).ErrorCodes,
			Setter = delegate(object obj, List<string> value)
			{
				((LiveBrokerTrendbarsResponse)obj).ErrorCodes = value;
			},
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "ErrorCodes",
			JsonPropertyName = null,
			AttributeProviderFactory = () => typeof(LiveBrokerTrendbarsResponse).GetProperty("ErrorCodes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.NonPublic)
		};
		array[0] = JsonMetadataServices.CreatePropertyInfo(A_0, obj);
		// Both flags mark ErrorCodes as non-nullable. When the options respect nullable
		// annotations, a null list is rejected on both read and write; otherwise the flags have no
		// effect.
		array[0].IsGetNullable = false;
		array[0].IsSetNullable = false;
		JsonPropertyInfoValues<bool> obj2 = new JsonPropertyInfoValues<bool>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(LiveBrokerTrendbarsResponse),
			Converter = null,
			Getter = (obj) => ((LiveBrokerTrendbarsResponse)obj).HasMore,
			Setter = delegate(object obj, bool value)
			{
				((LiveBrokerTrendbarsResponse)obj).HasMore = value;
			},
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "HasMore",
			JsonPropertyName = null,
			AttributeProviderFactory = () => typeof(LiveBrokerTrendbarsResponse).GetProperty("HasMore", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.NonPublic)
		};
		array[1] = JsonMetadataServices.CreatePropertyInfo(A_0, obj2);
		// NextCursor is a nullable long, so a JSON null or a missing value becomes a null cursor
		// instead of 0.
		JsonPropertyInfoValues<long?> obj3 = new JsonPropertyInfoValues<long?>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(LiveBrokerTrendbarsResponse),
			Converter = null,
			Getter = (obj) => ((LiveBrokerTrendbarsResponse)obj).NextCursor,
			Setter = delegate(object obj, long? value)
			{
				((LiveBrokerTrendbarsResponse)obj).NextCursor = value;
			},
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "NextCursor",
			JsonPropertyName = null,
			AttributeProviderFactory = () => typeof(LiveBrokerTrendbarsResponse).GetProperty("NextCursor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.NonPublic)
		};
		array[2] = JsonMetadataServices.CreatePropertyInfo(A_0, obj3);
		// The three descriptors are returned in the order they were built, and the serializer uses
		// this array to read and write the response's properties.
		return array;
	}
}
