namespace WELVORO.Alpaca;

/// <summary>Query values AlpacaDataService adds to its historical requests.</summary>
internal static class QueryTimeOfDay
{
    /// <summary>The bars "asof" value that turns off symbol mapping, so exact historical symbols are kept.</summary>
    public const string AlpacaBarsAsOf = "-";
}
