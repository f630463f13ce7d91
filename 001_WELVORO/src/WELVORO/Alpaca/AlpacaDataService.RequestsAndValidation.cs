/*
 * Holds the request-side helpers of the Alpaca data fetcher. They check the configured stock feed
 * and reply shapes, work out request pacing from a rate-limit header, and build the authenticated
 * HttpClient and relative request URIs. They also turn error bodies into AlpacaApiException
 * instances. Reply checks throw InvalidDataException, while configuration checks throw
 * InvalidOperationException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using Orders;
using Messages = Resources.Messages;

namespace WELVORO.Alpaca;

/// <summary>
///     Alpaca REST data fetcher.
/// </summary>
public sealed partial class AlpacaDataService
{
    private void ValidateStockFeed()
    {
        // The normalized feed must match "iex" or "sip" exactly, by ordinal comparison, so any
        // other result from StoreFeedOrNull is rejected, null included.
        var normalizedFeed = AlpacaStockFeeds.StoreFeedOrNull(StockFeed);
        if (!string.Equals(
                normalizedFeed,
                "iex",
                StringComparison.Ordinal)
            && !string.Equals(normalizedFeed, "sip", StringComparison.Ordinal))
            throw new InvalidOperationException(
                "Unsupported Alpaca stock feed '"
                + StockFeed
                + "'. Expected ");

        // "sip" passes the first check but also needs the configuration's entitlement flag. "iex"
        // needs no entitlement.
        if (string.Equals(normalizedFeed, "sip", StringComparison.Ordinal)
            && !configuration.HasSipMarketDataEntitlement)
            throw new InvalidOperationException(
                "Alpaca SIP market-data entitlement is not confirmed.");
    }

    private static void ValidateBarPayload(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException(
                "Alpaca parent reply schema violation: reply element count 0 did not equal required 1: reply root must be a JSON Object; name set []");

        // The reply's top-level property names must equal this set exactly. A missing or extra
        // name fails, and name order does not matter.
        var expected = new HashSet<string>(
            [
                "symbol",
                "name",
                "exchange",
                "asset_class",
                "status",
                "tradable",
                "marginable",
                "shortable",
                "easy_to_borrow"
            ],
            StringComparer.Ordinal);

        var actual = root
            .EnumerateObject()
            .Select(p => p.Name)
            .ToHashSet(StringComparer.Ordinal);

        if (!actual.SetEquals(expected))
        {
            var failure = new StringBuilder();
            failure.Append("Alpaca parent reply schema violation: reply element count 1 did not equal required 1: required name set [");
            // Both name sets are sorted before joining, so the message reads the same whatever
            // order the reply used.
            failure.Append(string.Join(',', expected.Order()));
            failure.Append("] did not equal reply name set [");
            failure.Append(string.Join(',', actual.Order()));
            failure.Append("]");
            throw new InvalidDataException(failure.ToString());
        }

        // Beyond the name check, "shortable" must be an array whose items are all strings. An
        // empty array passes.
        if (!root.TryGetProperty("shortable", out var values)
            || values.ValueKind != JsonValueKind.Array
            || values.EnumerateArray().Any(static value => value.ValueKind != JsonValueKind.String))
            throw new InvalidDataException(Messages.Fh());
    }

    private static string? ReadCusip(JsonElement element)
    {
        if (!element.TryGetProperty(Messages.FI(), out var cusip)
            || cusip.ValueKind != JsonValueKind.String)
            return null;

        // The value is trimmed and upper-cased first, so " 037833100 " becomes "037833100".
        // Anything not exactly nine ASCII letters or digits yields null.
        var value = cusip.GetString()?.Trim().ToUpperInvariant();
        return value is { Length: 9 } && value.All(char.IsAsciiLetterOrDigit)
            ? value
            : null;
    }

    internal static int ComputeRequestIntervalMs(string? rateLimitHeader)
    {
        // NumberStyles.None accepts only bare digits, so signs, spaces, null and zero all fall
        // through to the 334 ms default.
        if (int.TryParse(rateLimitHeader, NumberStyles.None, CultureInfo.InvariantCulture, out var limit)
            && limit > 0)
        {
            // Only 90% of the limit is used, clamped to 1..1200 per minute. With 200, floor(180)
            // gives 180/min and ceil(60000/180) = 334 ms. With 10000 the value caps at 1200,
            // giving 50 ms. With 1, floor(0.9) = 0 becomes 1, giving 60000 ms.
            var requestsPerMinute = Math.Min(1200d, Math.Max(1d, Math.Floor(limit * 0.9)));
            return checked((int)Math.Ceiling(60000d / requestsPerMinute));
        }

        return 334;
    }

    private static HttpClient CreateHttpClient(string baseUrl, string? keyId, string? secretKey, HttpMessageHandler? handler)
    {
        // Passing false keeps the handler alive when this client is disposed, since the shared
        // handler may serve other clients.
        var client = new HttpClient(handler ?? sharedHandler, false);
        client.BaseAddress = new Uri(baseUrl.TrimEnd('/') + Messages.ak(), UriKind.Absolute);
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(Messages.BU()));

        // Credential headers are added only when non-blank, and they are trimmed. Without keys the
        // client sends unauthenticated requests.
        if (!string.IsNullOrWhiteSpace(keyId))
            client.DefaultRequestHeaders.TryAddWithoutValidation(Messages.Bu(), keyId.Trim());

        if (!string.IsNullOrWhiteSpace(secretKey))
            client.DefaultRequestHeaders.TryAddWithoutValidation(Messages.BV(), secretKey.Trim());

        return client;
    }

    private static string NormalizeBaseUrl(string url)
    {
        var trimmed = url.Trim().TrimEnd('/');
        // When the trimmed URL ends with the resource suffix, the last three characters are cut
        // off.
        return trimmed.EndsWith(Messages.Bt(), StringComparison.OrdinalIgnoreCase)
            ? trimmed.Substring(0, trimmed.Length - 3)
            : trimmed;
    }

    private static Uri BuildRequestUri(string path, IReadOnlyDictionary<string, string>? query)
    {
        // Leading slashes are removed so the relative URI extends the BaseAddress path instead of
        // replacing it from the host root.
        var builder = new StringBuilder(path.TrimStart('/'));
        if (query != null)
        {
            // Pairs with blank keys or null values are dropped, while empty-string values are
            // kept. Keys and values are percent-escaped, in dictionary enumeration order.
            var parts = query
                .Where(static pair => !string.IsNullOrWhiteSpace(pair.Key) && pair.Value is not null)
                .Select(static pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}")
                .ToArray();

            if (parts.Length != 0)
            {
                builder.Append('?');
                builder.Append(string.Join('&', parts));
            }
        }

        return new Uri(builder.ToString(), UriKind.Relative);
    }

    private static AlpacaApiException CreateApiException(string? body, HttpStatusCode statusCode)
    {
        try
        {
            // A blank body is replaced by a resource JSON text, so it still goes through the same
            // parse path.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? Messages.Cb() : body);
            var root = document.RootElement;
            // The first string-valued property of the two names wins. Otherwise a generic message
            // embeds the numeric status, for example 429.
            var message = ReadStringProperty(root, Messages.CC())
                ?? ReadStringProperty(root, Messages.Cc())
                ?? $"{Messages.CD()}{(int)statusCode}{Messages.By()}";

            var truncatedMessage = ContentReader.Truncate(message, 512);
            var code = ContentReader.Truncate(ReadStringProperty(root, Messages.Cd()), 128);
            return new AlpacaApiException(truncatedMessage, statusCode, code);
        }
        catch (JsonException)
        {
            // A body that is not valid JSON keeps only the status code in the message and has no
            // error code.
            return new AlpacaApiException(
                $"{Messages.CD()}{(int)statusCode}{Messages.CE()}",
                statusCode,
                null);
        }
    }

    private static string? ReadStringProperty(JsonElement element, string propertyName)
    {
        // The element must be a JSON object, because TryGetProperty throws
        // InvalidOperationException for other kinds. A present non-string value gives null.
        return element.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
    }

    private static string ReadRequiredProperty(JsonElement element, string propertyName, string context)
    {
        // The object-kind guard lets any element kind be passed safely. Values that are blank or
        // whitespace-only count as missing and are returned trimmed otherwise.
        if (element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value.GetString()))
            return value.GetString()!.Trim();

        throw new InvalidDataException(
            $"{Messages.aa()}{context}{Messages.dQ()}{propertyName}{Messages.Fi()}");
    }
}
