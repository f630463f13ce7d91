/*
 * Collects the fixed texts that the CME trading-hours definitions share. These are six session ids
 * taken from FuturesProductCatalog, so both classes use one value, a display name for each
 * session, the Chicago time zone id, and the fragments used to build reasons and notes.
 */
namespace WELVORO.Core.Futures;

public static partial class CmeTradingHoursDefinitions
{
    private const string GlobexId = FuturesProductCatalog.CmeGlobexTradingHoursId;
    private const string EquityIndexId = FuturesProductCatalog.CmeGlobexEquityTradingHoursId;
    private const string InterestRateId = FuturesProductCatalog.CmeGlobexRatesTradingHoursId;
    private const string ForeignExchangeId = FuturesProductCatalog.CmeGlobexFxTradingHoursId;
    private const string EnergyMetalsId = FuturesProductCatalog.CmeGlobexEnergyMetalsTradingHoursId;
    private const string GrainsId = FuturesProductCatalog.CbotGrainsTradingHoursId;

    private const string GlobexName = "CME Globex";
    private const string EquityIndexName = "CME Globex equity index";
    private const string InterestRateName = "CME Globex interest rates";
    private const string ForeignExchangeName = "CME Globex FX";
    private const string EnergyMetalsName = "CME Globex energy and metals";
    private const string GrainsName = "CBOT grains";

    /// <summary>
    /// This is the IANA form of the time zone id, not a Windows id.
    /// </summary>
    private const string ChicagoTimeZoneId = "America/Chicago";
    private const string OutsideSessionReason = "Outside the weekly CME session.";
    /// <summary>
    /// The leading space lets this tag be appended straight onto a name without adding a separator.
    /// </summary>
    private const string EarlyCloseTag = " (early close)";
    private const string NoteSeparator = "; ";
}
