/*
 * Builds and parses an instrument identifier made of six components, each trimmed and
 * base64url-encoded, then joined with dots after a version tag. Create trims and validates the
 * components, Encode makes each one dot-free, and the constructor enforces only non-blank input
 * and a 4096-character limit. ParseExecutionScope reverses the process by splitting on dots,
 * checking the part count and version tag, decoding with Decode, and requiring every component
 * except the data-feed account to be non-blank. Because the base64url alphabet has no dot, a split
 * on dots recovers the parts exactly.
 */
namespace WELVORO.Core.Models;

using System;

/// <summary>Stable provenance-bound instrument identifier.</summary>
/// <remarks>
/// The value is scoped by the selected data feed and the resolved execution
/// account/broker/broker-account, plus an optional data-feed account alias.
/// Account aliases are evidence only; changing an execution scope therefore
/// starts a separate position/order/conversion/evidence namespace.
/// </remarks>
public readonly record struct EngineInstrumentIdentity
{
    /// <summary>
    /// The first dot-separated part must equal this tag, or ParseExecutionScope rejects the value
    /// as an unsupported format.
    /// </summary>
    private const string FormatVersion = "v1";
    private readonly string _value;

    /// <summary>
    /// This accepts any non-blank string up to 4096 characters, so the v1 layout is checked only
    /// later, when ParseExecutionScope runs.
    /// </summary>
    public EngineInstrumentIdentity(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(Props.XA.Engine.InstrumentIdentityMustNotBeEmpty, nameof(value));
        }
        if (value.Length > 4096)
        {
            throw new ArgumentOutOfRangeException(nameof(value), Props.XA.Engine.InstrumentIdentityIsTooLong);
        }
        _value = value;
    }

    public string Value => _value;

    /// <summary>Parses the canonical execution scope without aliasing the requested symbol.</summary>
    public EngineInstrumentExecutionScope ParseExecutionScope()
    {
        string[] parts = Value.Split('.');
        // The seven parts are the version tag, five required components and the optional data-feed
        // account.
        if (parts.Length is 7 && string.Equals(parts[0], FormatVersion, StringComparison.Ordinal))
        {
            // An empty data-feed account encodes to an empty final part, for example
            // "v1.a.b.c.d.e.", and decodes back to an empty string.
            var scope = new EngineInstrumentExecutionScope(
                Decode(parts[1]),
                Decode(parts[2]),
                Decode(parts[3]),
                Decode(parts[4]),
                Decode(parts[5]),
                parts[6].Length is 0 ? string.Empty : Decode(parts[6]));
            // The data-feed account is left out of this check because a blank value is allowed
            // there.
            if (string.IsNullOrWhiteSpace(scope.InstrumentId)
                || string.IsNullOrWhiteSpace(scope.ExecutionAccountId)
                || string.IsNullOrWhiteSpace(scope.ExecutionBrokerId)
                || string.IsNullOrWhiteSpace(scope.ExecutionBrokerAccountId)
                || string.IsNullOrWhiteSpace(scope.DataFeedId))
            {
                throw new FormatException(Props.XA.Engine.InstrumentIdentityHasAnInvalidExecutionScope);
            }
            return scope;
        }
        throw new FormatException(Props.XA.Engine.InstrumentIdentityHasAnUnsupportedFormat);
    }


    /// <summary>Creates a collision-resistant, provenance-bound instrument identifier.</summary>
    public static EngineInstrumentIdentity Create(
        string requestInstrumentId,
        string executionAccountId,
        string executionBrokerId,
        string executionBrokerAccountId,
        string dataFeedId,
        string dataFeedAccountId)
        => new(
            string.Join('.',
                FormatVersion,
                Encode(Required(requestInstrumentId, Props.XA.Engine.InstrumentIdentityRequestIdRequired)),
                Encode(Required(executionAccountId, Props.XA.Engine.InstrumentIdentityExecutionAccountIdRequired)),
                Encode(Required(executionBrokerId, Props.XA.Engine.InstrumentIdentityExecutionBrokerIdRequired)),
                Encode(Required(executionBrokerAccountId, Props.XA.Engine.InstrumentIdentityExecutionBrokerAccountIdRequired)),
                Encode(Required(dataFeedId, Props.XA.Engine.InstrumentIdentityDataFeedIdRequired)),
                Encode(dataFeedAccountId?.Trim() ?? string.Empty)));

    public override string ToString() => Value;

    /// <summary>
    /// The name parameter receives the message text, and the returned value is trimmed so that
    /// padded input yields the same identifier.
    /// </summary>
    private static string Required(string value, string name)
        => string.IsNullOrWhiteSpace(value)
            ? throw new ArgumentException(Props.XA.Engine.RequiredInstrumentIdentityComponentMustNotBeEmpty, name)
            : value.Trim();

    /// <summary>
    /// Padding is dropped and '+' and '/' become '-' and '_', so no encoded part contains a dot.
    /// For example, two bytes encode to three significant characters.
    /// </summary>
    internal static string Encode(string value)
        => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    internal static string Decode(string value)
    {
        string encoded;
        int padding;
        if (value.Length is 0)
        {
            encoded = string.Empty;
            padding = 0;
        }
        else
        {
            encoded = value.Replace('-', '+').Replace('_', '/');
            // A remainder of 1 cannot come from Encode. A three-character part such as one from
            // two bytes has a remainder of 3 and gets the single-padding suffix.
            padding = encoded.Length % 4;
        }
        encoded = padding switch
        {
            0 => encoded,
            2 => encoded + Props.XA.Engine.InstrumentIdentityDoublePaddingSuffix,
            3 => encoded + Props.XA.Engine.InstrumentIdentityPaddingSuffix,
            _ => throw new FormatException(Props.XA.Engine.InstrumentIdentityComponentHasInvalidBase64UrlEncoding),
        };
        return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
    }
}
