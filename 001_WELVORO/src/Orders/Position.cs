namespace Orders;

/// <summary>
/// Contains a single position resource.
/// </summary>
/// <param name="Symbol">Symbol of the asset being positioned.</param>
/// <param name="Quantity">Number of shares held.</param>
/// <param name="AverageEntryPrice">Average entry price of the position.</param>
/// <param name="IsShort">Whether the position is a short position.</param>
/// <param name="AvailableQuantity">Available quantity to be sold.</param>
internal sealed record Position(
    string Symbol,
    decimal Quantity,
    decimal AverageEntryPrice,
    bool IsShort,
    decimal? AvailableQuantity = null);
