/*
 * Turns a JSON ticker-details object into a MassiveTickerDetails record. Each reader looks up one
 * property and either returns a converted value or throws an InvalidDataException that names the
 * ticker and the field. Required readers throw when a value is missing or malformed. Most optional
 * readers return null for an absent or JSON null value but still throw on a wrong type.
 * ReadOptionalLong and ReadOptionalPositiveDecimal instead fall back to null on any unusable
 * value.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Archive;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
	/// <summary>
	/// Absent or null gives null. A value is accepted only if it is a JSON number that fits Int32
	/// and is at least 0, so 1.5, -1 and "3" all throw. The description argument only appears in
	/// the error message.
	/// </summary>
	private static int? ReadOptionalInt(JsonElement obj, string name, string description, string ticker)
	{
		if (obj.TryGetProperty(name, out var value))
		{
			if (value.ValueKind == JsonValueKind.Null)
			{
				return null;
			}

			if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var result) && result >= 0)
			{
				return result;
			}

			throw new InvalidDataException($"Massive details for {ticker} contain invalid {name}: {description} must be a non-negative number.");
		}

		return null;
	}

	private static decimal ReadPositiveDecimal(JsonElement element, string name, string ticker)
	{
		decimal? num = GetOptionalDecimal(element, name);
		if (!num.HasValue)
		{
			throw new InvalidDataException($"Massive details for {ticker} do not include a valid {name} value.");
		}

		decimal valueOrDefault = num.GetValueOrDefault();
		// Zero and negatives are rejected here after the presence check, so 0 throws the
		// positive-number error rather than the missing-value one.
		if (!(valueOrDefault > 0m))
		{
			throw new InvalidDataException($"Massive details for {ticker} contain invalid {name}: must be a positive number.");
		}

		return valueOrDefault;
	}

	private static decimal ReadNonNegativeDecimal(JsonElement element, string name, string ticker)
	{
		decimal? num = GetOptionalDecimal(element, name);
		if (!num.HasValue)
		{
			throw new InvalidDataException($"Massive details for {ticker} do not include a valid {name} value.");
		}

		// Zero is accepted here, unlike ReadPositiveDecimal; -0.01 falls through to the throw.
		if (num.HasValue && num.GetValueOrDefault() >= 0m)
		{
			return num.Value;
		}

		throw new InvalidDataException($"Massive details for {ticker} contain invalid {name}: must be a non-negative number.");
	}

	private static long ReadPositiveLong(JsonElement element, string name, string ticker)
	{
		long num = ReadLong(element, name, ticker);
		if (num <= 0)
		{
			throw new InvalidDataException($"Massive details for {ticker} contain invalid {name}: must be a positive number.");
		}

		return num;
	}

	private static long ReadNonNegativeLong(JsonElement element, string name, string ticker)
	{
		long num = ReadLong(element, name, ticker);
		if (num < 0)
		{
			throw new InvalidDataException($"Massive details for {ticker} contain invalid {name}: must be a non-negative number.");
		}

		return num;
	}

	/// <summary>
	/// Accepts a JSON integer that fits Int64, or a string parsed with the invariant culture.
	/// NumberStyles.Integer permits surrounding whitespace and a leading sign, so " -7 " gives -7.
	/// A fractional number such as 1.5 or an overlarge number fails both branches and throws.
	/// </summary>
	private static long ReadLong(JsonElement prop, string name, string ticker)
	{
		if (!prop.TryGetProperty(name, out var value))
		{
			throw new InvalidDataException($"Massive details for {ticker} do not include a valid {name} value.");
		}

		if (value.ValueKind == JsonValueKind.Number)
		{
			if (value.TryGetInt64(out var result))
			{
				return result;
			}
		}

		if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
		{
			return parsed;
		}

		throw new InvalidDataException($"Massive details for {ticker} contain invalid {name}: must be a value of type Int64.");
	}

	private static DateTime UnixMicrosToDateTime(long timestamp, string name, string ticker)
	{
		// Zero and negatives are refused before any conversion is attempted.
		if (timestamp <= 0)
		{
			throw new InvalidDataException($"Massive details for {ticker} contain invalid {name}: must be a positive timestamp.");
		}

		try
		{
			// Integer division truncates: 1,500,000 becomes 1 before being passed on, and any
			// positive input below 1,000,000 becomes 0.
			return DateParser.FromUnixMilliseconds(timestamp / 1000000);
		}
		catch (ArgumentOutOfRangeException inner)
		{
			throw new InvalidDataException($"Massive details for {ticker} contain invalid {name}: timestamp is out of range.", inner);
		}
	}

	private static MassiveTickerDetails ParseTickerDetails(JsonElement element, string? ticker)
	{
		if (element.ValueKind != JsonValueKind.Object)
		{
			throw new InvalidDataException("Massive ticker details payload is not an object.");
		}

		// The caller's ticker, or "<unknown>", labels only an error about the payload's own ticker
		// field; every later message uses the trimmed ticker read from the payload.
		string expectedTicker = ticker ?? "<unknown>";
		string text = ReadTrimmedString(element, "ticker", expectedTicker);
		// Fields are read left to right and the first invalid one throws. A missing or blank type
		// becomes an empty string. market_cap goes through ReadInt, so a number outside the Int32
		// range fails the whole parse.
		return new MassiveTickerDetails(text, ReadTrimmedString(element, "name", text), ReadTrimmedString(element, "market", text), ReadTrimmedString(element, "locale", text), ReadOptionalString(element, "type", text) ?? string.Empty, ReadTrimmedString(element, "currency_name", text), ReadBool(element, "active", text), ReadTrimmedString(element, "primary_exchange", text), ReadOptionalString(element, "cik", text), ReadOptionalDate(element, "list_date", text), ReadInt(element, "market_cap", text), ReadOptionalLong(element, "weighted_shares_outstanding"), ReadOptionalLong(element, "share_class_shares_outstanding"), ReadOptionalPositiveDecimal(element, "round_lot"));
	}

	private static string ReadTrimmedString(JsonElement element, string name, string ticker)
	{
		if (!element.TryGetProperty(name, out var value))
		{
			throw new InvalidDataException($"Massive details for {ticker} do not include a valid {name} value.");
		}

		// Whitespace-only text counts as missing, and the returned value is trimmed.
		if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
		{
			throw new InvalidDataException($"Massive details for {ticker} do not include a valid {name} value.");
		}

		return value.GetString()!.Trim();
	}

	private static bool ReadBool(JsonElement element, string name, string ticker)
	{
		if (element.TryGetProperty(name, out var value))
		{
			// Only JSON true or false is accepted; the string "true" throws, as does a missing
			// property.
			return value.ValueKind switch
			{
				JsonValueKind.True => true,
				JsonValueKind.False => false,
				_ => throw new InvalidDataException($"Massive details for {ticker} contain invalid {name}: must be a boolean."),
			};
		}

		throw new InvalidDataException($"Massive details for {ticker} contain invalid {name}: must be a boolean.");
	}

	private static string? ReadOptionalString(JsonElement element, string name, string ticker)
	{
		if (element.TryGetProperty(name, out var value))
		{
			if (value.ValueKind == JsonValueKind.String)
			{
				string? text = value.GetString()?.Trim();
				// Blank text after trimming is reported as absent rather than as an empty string.
				return string.IsNullOrWhiteSpace(text) ? null : text;
			}

			if (value.ValueKind == JsonValueKind.Null)
			{
				return null;
			}

			throw new InvalidDataException($"Massive details for {ticker} contain invalid {name}: must be a string.");
		}

		return null;
	}

	private static DateTime? ReadOptionalDate(JsonElement element, string name, string ticker)
	{
		if (element.TryGetProperty(name, out var value))
		{
			if (value.ValueKind == JsonValueKind.Null)
			{
				return null;
			}

			// A JSON null means no date, but a string that does not match
			// MassiveConstants.DateFormat exactly throws.
			if (value.ValueKind != JsonValueKind.String || !DateOnly.TryParseExact(value.GetString(), MassiveConstants.DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
			{
				throw new InvalidDataException($"Massive details for {ticker} contain invalid {name}: must be a YYYY-MM-DD date string.");
			}

			// The parsed date becomes midnight and is labelled UTC without any time-zone shift.
			return DateTime.SpecifyKind(result.ToDateTime(TimeOnly.MinValue), DateTimeKind.Utc);
		}

		return null;
	}

	private static long? ReadOptionalLong(JsonElement element, string name)
	{
		if (!element.TryGetProperty(name, out var value))
		{
			return null;
		}

		// Non-numbers, including numeric strings, quietly yield null here instead of throwing.
		if (value.ValueKind != JsonValueKind.Number)
		{
			return null;
		}

		decimal result;
		if (value.TryGetDecimal(out result))
		{
			// Values at or above long.MaxValue and values below 1 (0, 0.5, negatives) become null.
			// The cast below truncates fractions, so 1234.9 becomes 1234.
			if (!(result < new decimal(long.MaxValue)))
			{
				return null;
			}

			if (!(result >= decimal.One))
			{
				return null;
			}

			return (long)result;
		}

		return null;
	}

	private static decimal? ReadOptionalPositiveDecimal(JsonElement element, string name)
	{
		// Absent, non-numeric, zero or negative values all give null without error.
		if (element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var result) && result > 0m)
		{
			return result;
		}

		return null;
	}

	private static int? ReadInt(JsonElement element, string name, string ticker)
	{
		if (element.TryGetProperty(name, out var value))
		{
			if (value.ValueKind == JsonValueKind.Null)
			{
				return null;
			}

			// A number outside Int32 or with a fraction, such as 3e9 or 2.5, throws rather than
			// returning null.
			if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result))
			{
				throw new InvalidDataException($"Massive details for {ticker} contain invalid {name}: must be a number.");
			}

			return result;
		}

		return null;
	}
}
