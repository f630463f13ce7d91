/*
 * Wraps string-keyed values in a record; Of builds one from key-value pairs and throws on
 * duplicate keys.
 */
using System.Collections.Generic;
using System.Linq;

namespace WELVORO.InteractiveBrokers;

public sealed record TwsObject(IReadOnlyDictionary<string, object?> Values)
{
	public static TwsObject Of(params (string Key, object? Value)[] values) =>
		new(values.ToDictionary(p => p.Key, p => p.Value));
}
