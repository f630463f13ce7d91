namespace WELVORO.Alpaca;

/// <summary>Log templates AlpacaDataService writes for the user.</summary>
internal static class UserFacingLogMessages
{
    public const string AlpacaQuoteTotals =
        "Alpaca quotes for {Symbol}: {Stored} stored, {Discarded} discarded ({NonPositivePrice} non-positive price, {CrossedPrice} crossed){LineEnd}";

    public const string Lf = "\n";
}
