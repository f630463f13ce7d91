/*
 * Maps a nine-character alphanumeric reference name to a ticker by sending a JSON request with the
 * uppercased name and reading the one result's string; any other input or response shape yields
 * null.
 */
using System.Text.Json;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private async Task<string?> ResolveTickerAsync(
    string referenceName,
    CancellationToken cancellationToken)
{
    // Null input throws, unlike malformed input, which returns null.
    if (referenceName == null)
        throw new ArgumentException(Resources.Messages.lU(), Resources.Messages.lu());

    // A name must be exactly nine ASCII letters or digits; an eight-character name returns null
    // without a request.
    if (!(referenceName.Length == 9 && referenceName.All(c => char.IsAsciiLetterOrDigit(c))))
        return null;

    var refDocument = await RestClient.SendJsonAsync(
        Resources.Messages.Lz(),
        new Dictionary<string, string>
        {
            [Resources.Messages.lu()] = referenceName.ToUpperInvariant(),
            [Resources.Messages.cS()] = Resources.Messages.lA(),
            [Resources.Messages.cU()] = Resources.Messages.lb(),
            [Resources.Messages.@do()] = Resources.Messages.lV()
        },
        cancellationToken).ConfigureAwait(false);
    // Disposes the parsed document on every return path.
    using var document = refDocument;

    JsonElement results;
    JsonElement symbolEl;

    var rootElement = document.RootElement;

    if (!rootElement.TryGetProperty(Resources.Messages.EN(), out results))
        return null;

    // Zero or several matches count as unresolved.
    if (results.ValueKind != JsonValueKind.Array ||
        results.GetArrayLength() != 1)
    {
        return null;
    }

    var canonicalTicker = ReadTrimmedString(results[0], Resources.Messages.Bw(), Resources.Messages.lv());
    // The ticker is returned only when this root property is absent or null; otherwise the read
    // ticker is discarded.
    if (!rootElement.TryGetProperty(Resources.Messages.Gy(), out symbolEl) || symbolEl.ValueKind == JsonValueKind.Null)
    {
        return canonicalTicker;
    }

    return null;
}
}
