/*
 * Reads a named member from a TwsObject, a string-keyed dictionary or, by reflection, any other
 * object, then turns the result into invariant-culture text or a decimal, int or long.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using WELVORO.InteractiveBrokers;

namespace Trading;

static class ValueReader
{
	public static object? ReadMember(object? o, string property)
	{
		object? value;

		if(o is TwsObject r)
		{
			value = r.Values.GetValueOrDefault(property);
		}
		else if(o is IReadOnlyDictionary<string, object?> source)
		{
			value = source.GetValueOrDefault(property);
		}
		else if(o != null)
		{
			// A missing property leaves prop null, so the value read is null rather than an error.
			var prop =
				o.GetType().GetProperty(property);

			value =
				prop?.GetValue(o);
		}
		else
		{
			value = null;
		}

		return value;
	}

	public static string ToInvariantString(object? value) =>
		Convert
			.ToString(value, CultureInfo.InvariantCulture)
			?? "";

	public static string ReadText(object? value, string o) =>
		ToInvariantString(ReadMember(value, o));

	public static decimal ToDecimal(object? o)
	{
		// Float style accepts signs, decimal points and exponents, so "1.5e2" parses to 150; a
		// null value becomes empty text and fails.
		if(!decimal.TryParse(ToInvariantString(o), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
			throw new InvalidDataException($"{ToInvariantString(o)} is not a valid decimal");

		return d;
	}

	public static decimal ReadDecimal(object? value, string o) =>
		ToDecimal(ReadMember(value, o));

	/// <summary>
	/// The cast truncates toward zero, so 2.9 becomes 2, and values outside int range throw
	/// OverflowException.
	/// </summary>
	public static int ToInt(object? o) =>
		(int)ToDecimal(o);

	public static long ToLong(object? o) =>
		(long)ToDecimal(o);
}
