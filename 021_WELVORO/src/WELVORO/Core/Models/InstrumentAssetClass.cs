namespace WELVORO.Core.Models;

/// <summary>Asset classes on the instrument manager's wire: the lower-case names of <see cref="SecurityType"/>.</summary>
public static class InstrumentAssetClass
{
    public const string Equity = "equity";
}
