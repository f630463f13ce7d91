namespace Orders;

/// <summary>
/// Contains a single tradable asset resource.
/// </summary>
/// <param name="AssetId">Asset ID.</param>
/// <param name="AssetClass">Asset Class.</param>
/// <param name="Symbol">Asset Symbol.</param>
/// <param name="Name">Asset Display Name.</param>
/// <param name="Exchange">Asset Primary Exchange.</param>
/// <param name="Status">Asset Status.</param>
/// <param name="Tradable">Whether Asset can be traded.</param>
/// <param name="Marginable">Whether Asset can be used as margin collateral.</param>
/// <param name="Shortable">Whether Asset can be shorted.</param>
/// <param name="EasyToBorrow">Whether Asset is easy-to-borrow (for margin shorts).</param>
/// <param name="Fractionable">Whether Asset is fractionable.</param>
/// <param name="Cusip">Asset CUSIP.</param>
internal sealed record Asset(
    string AssetId,
    string AssetClass,
    string Symbol,
    string Name,
    string Exchange,
    string Status,
    bool Tradable,
    bool Marginable,
    bool Shortable,
    bool EasyToBorrow,
    bool Fractionable,
    string? Cusip = null);
