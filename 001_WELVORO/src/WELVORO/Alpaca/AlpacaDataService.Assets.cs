/*
 * Fetches the active stock asset list through GetJsonAsync and turns the JSON array into Asset
 * records. Each array element must be an object whose required string and boolean properties are
 * read through ReadRequiredProperty, GetRequiredBoolean and ReadCusip. Any bad shape, wrong class,
 * wrong status or repeated symbol throws InvalidDataException and discards the whole batch rather
 * than skipping the item. The result is sorted by symbol.
 */
using System.Text.Json;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService : IDisposable
{
    private async Task<List<Asset>> GetAssetsAsync(CancellationToken ct = default)
    {
        // The document is disposed when the method returns, after every value has already been
        // read out of it.
        using var document = await GetJsonAsync(Resources.Messages.AssetsPath(), new Dictionary<string, string>
        {
            [Resources.Messages.ParameterStatus()] = Resources.Messages.StatusActive(),
            [Resources.Messages.ParameterAssetClass()] = Resources.Messages.ClassStock()
        }, ct).ConfigureAwait(false);

        var assets = new List<Asset>();
        // A non-array root throws, but an empty array passes and the method returns an empty list.
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException(Resources.Messages.UnexpectedResponseShape());
        }

        foreach (var element in document.RootElement.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException(Resources.Messages.AssetNotObject());

            var id = ReadRequiredProperty(element, Resources.Messages.PropertyId(), Resources.Messages.AssetPayloadLabel());
            var assetClass = ReadRequiredProperty(element, Resources.Messages.PropertyClass(), Resources.Messages.AssetPayloadLabel());
            var symbol = ReadRequiredProperty(element, Resources.Messages.PropertySymbol(), Resources.Messages.AssetPayloadLabel());
            var exchange = ReadRequiredProperty(element, Resources.Messages.PropertyExchange(), Resources.Messages.AssetPayloadLabel());
            var name = ReadRequiredProperty(element, Resources.Messages.PropertyName(), Resources.Messages.AssetPayloadLabel());
            var status = ReadRequiredProperty(element, Resources.Messages.ParameterStatus(), Resources.Messages.AssetPayloadLabel());

            // Class and status are checked again against the same values sent as query filters, so
            // a response that ignores the filter fails instead of mixing in other assets.
            if (!string.Equals(assetClass, Resources.Messages.ClassStock(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{Resources.Messages.AssetMessagePrefix()}{symbol}{Resources.Messages.UnexpectedClassInfix()}{assetClass}{Resources.Messages.MessageSuffix()}");
            if (!string.Equals(status, Resources.Messages.StatusActive(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{Resources.Messages.AssetMessagePrefix()}{symbol}{Resources.Messages.UnexpectedStatusInfix()}{status}{Resources.Messages.MessageSuffix()}");

            // Only the symbol is normalized: it is trimmed and upper-cased invariantly, while the
            // other strings are kept as returned.
            assets.Add(new Asset(id,
                                 assetClass,
                                 symbol.Trim().ToUpperInvariant(),
                                 exchange,
                                 name,
                                 status,
                                 GetRequiredBoolean(element, Resources.Messages.PropertyTradable(), Resources.Messages.AssetPayloadLabel()),
                                 GetRequiredBoolean(element, Resources.Messages.PropertyMarginable(), Resources.Messages.AssetPayloadLabel()),
                                 GetRequiredBoolean(element, Resources.Messages.PropertyShortable(), Resources.Messages.AssetPayloadLabel()),
                                 GetRequiredBoolean(element, Resources.Messages.PropertyEasyToBorrow(), Resources.Messages.AssetPayloadLabel()),
                                 GetRequiredBoolean(element, Resources.Messages.PropertyFractionable(), Resources.Messages.AssetPayloadLabel()),
                                 ReadCusip(element)));
        }

        // The duplicate check runs on normalized symbols, so " aapl" and "AAPL" both become "AAPL"
        // and throw.
        var duplicate = assets.GroupBy(a => a.Symbol, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            throw new InvalidDataException(Resources.Messages.DuplicateSymbolPrefix() + duplicate.Key + Resources.Messages.MessageSuffix());
        }

        // Symbols are already upper-case here, so the case-insensitive comparer orders them the
        // same way a plain ordinal sort would.
        return assets.OrderBy(a => a.Symbol, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
