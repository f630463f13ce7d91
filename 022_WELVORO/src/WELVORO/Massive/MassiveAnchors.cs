namespace WELVORO.Massive;

/// <summary>Names the Massive writer passes to the shared encoders.</summary>
internal static class MassiveAnchors
{
    /// <summary>The provider named in price-encoding errors of Massive files.</summary>
    internal const string PriceFloat64FromDecimal = "Massive";
}
