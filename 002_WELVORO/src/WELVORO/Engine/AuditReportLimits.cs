namespace WELVORO.Engine;

/// <summary>
/// Default labels written into a historical quote execution audit.
/// </summary>
public static class AuditReportLimits
{
    /// <summary>Fills are valued at the side of the recorded bid/ask quote.</summary>
    public const string ValuationModel = "BidAsk";

    /// <summary>A quote is eligible while it is younger than the configured maximum age.</summary>
    public const string EligibilityPolicy = "MaxQuoteAge";
}
