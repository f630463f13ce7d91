/*
 * Holds the fixed names of the symbol properties database: its folder, the CSV search pattern and
 * catalog name, and the parts of per-account file names. It also holds the catalog's column
 * headers, the header row written into a new catalog, and the type words and symbol prefixes used
 * to classify rows. Nothing here has behaviour; all of it is constants.
 */
namespace WELVORO.Core.Services;

/// <summary>
/// Names of the symbol properties database: its folder and files, the catalog's column headers
/// (matched without regard to case), and the type words and symbol prefixes it classifies by.
/// </summary>
internal static class RuntimeMetadataFiles
{
    public const string DatabaseFolderName = "symbol-properties";
    /// <summary>
    /// The catalog file also ends in .csv, so this pattern matches it along with the account files.
    /// </summary>
    public const string CsvFilePattern = "*.csv";
    public const string CatalogFile = "symbol-properties-database.csv";

    /// <summary>An account's metadata file is named market-id-security-master.csv.</summary>
    public const string AccountFileSeparator = "-";
    /// <summary>
    /// For example, market alpaca and id main give alpaca-main-security-master plus the .csv
    /// extension.
    /// </summary>
    public const string AccountFileSuffix = "-security-master";
    /// <summary>
    /// An account id is not allowed to contain this two-dot sequence.
    /// </summary>
    public const string AccountIdForbiddenSequence = "..";
    public const string FirstAccountMarket = "alpaca";
    public const string SecondAccountMarket = "interactivebrokers";
    public const string ThirdAccountMarket = "binance";

    /// <summary>
    /// Each header constant has a column of the same name in DefaultCatalogContent. That row also
    /// has five columns with no constant here: MARKETTICKER, MINVOLUME, MAXVOLUME, PRICEMAGNIFIER
    /// and VOLUMESTEPLOTS. The order of the constants differs from the file's order, for example
    /// DIGITS comes before PIPPOSITION in the file.
    /// </summary>
    public const string CatalogMarketHeader = "MARKET";
    public const string CatalogSymbolHeader = "SYMBOL";
    public const string CatalogSecurityTypeHeader = "SECURITYTYPE";
    public const string CatalogDescriptionHeader = "DESCRIPTION";
    public const string CatalogQuoteCurrencyHeader = "QUOTECURRENCY";
    public const string CatalogContractMultiplierHeader = "CONTRACTMULTIPLIER";
    public const string CatalogMinimumPriceVariationHeader = "MINIMUMPRICEVARIATION";
    public const string CatalogLotSizeHeader = "LOTSIZE";
    public const string CatalogPipPositionHeader = "PIPPOSITION";
    public const string CatalogDigitsHeader = "DIGITS";
    public const string CatalogTradingHoursIdHeader = "TRADINGHOURSDEFINITIONID";
    public const string CatalogExchangeHeader = "EXCHANGE";
    public const string CatalogRootSymbolHeader = "ROOTSYMBOL";
    public const string CatalogContractMonthHeader = "CONTRACTMONTH";
    public const string CatalogExpirationDateHeader = "EXPIRATIONDATE";
    public const string CatalogTickValueHeader = "TICKVALUE";
    public const string CatalogInitialMarginHeader = "INITIALMARGINPERCONTRACT";
    public const string CatalogMaintenanceMarginHeader = "MAINTENANCEMARGINPERCONTRACT";
    /// <summary>
    /// The default catalog row below has 24 comma-separated columns and ends in a single \n, so a
    /// new file holds exactly one line.
    /// </summary>
    public const string CatalogSettlementMethodHeader = "SETTLEMENTMETHOD";

    /// <summary>The catalog written on first run: its header row and no instruments.</summary>
    public const string DefaultCatalogContent =
        "MARKET,SYMBOL,SECURITYTYPE,DESCRIPTION,QUOTECURRENCY,CONTRACTMULTIPLIER,MINIMUMPRICEVARIATION,LOTSIZE,"
        + "MARKETTICKER,MINVOLUME,MAXVOLUME,PRICEMAGNIFIER,DIGITS,PIPPOSITION,VOLUMESTEPLOTS,TRADINGHOURSDEFINITIONID,"
        + "EXCHANGE,ROOTSYMBOL,CONTRACTMONTH,EXPIRATIONDATE,TICKVALUE,INITIALMARGINPERCONTRACT,MAINTENANCEMARGINPERCONTRACT,SETTLEMENTMETHOD\n";

    // Type words, compared in lower case.
    public const string MetadataFxSpot = "forex";
    /// <summary>
    /// Several constants cover one type in different spellings, so each form is listed as it
    /// stands.
    /// </summary>
    public const string MetadataOption = "option";
    public const string MetadataEquit = "equity";
    public const string MetadataEquitsInfrared = "equities";
    /// <summary>
    /// The forms fut, future and futures all appear as separate words; none of them is derived from
    /// another.
    /// </summary>
    public const string MetadataFut = "fut";
    public const string MetadataFuture = "future";
    public const string MetadataFutures = "futures";
    /// <summary>
    /// Likewise, index, indices and indicies are three separate words, all in lower case.
    /// </summary>
    public const string MetadataIndex1 = "index";
    public const string MetadataIndice = "indices";
    public const string MetadataIndicies = "indicies";
    public const string MetadataCommodities = "commodities";
    public const string MetadataCryptocurrency = "cryptocurrency";

    /// <summary>The closing bracket that marks a broker's CFD name, e.g. "US500(CFD)".</summary>
    public const string MetadataCloseParen = ")";

    // Symbol prefixes, compared without regard to case.
    public const string MetadataXau = "XAU";
    /// <summary>
    /// Prefixes are matched against the start of a symbol; for example, XAUUSD begins with XAU.
    /// </summary>
    public const string MetadataXsn = "XSN";
    public const string MetadataWti = "WTI";
    public const string MetadataBrn = "BRN";
    public const string MetadataSoy = "SOY";
    public const string MetadataDnx = "DNX";
    public const string MetadataNgn = "NGN";
    public const string MetadataBtc = "BTC";
    public const string MetadataEth = "ETH";
    public const string MetadataBch = "BCH";
    public const string MetadataDsh = "DSH";
    public const string MetadataLtc = "LTC";
    public const string MetadataHscei = "HSCEI";
    public const string MetadataHsi = "HSI";
    public const string MetadataAex = "AEX";
    public const string MetadataAord = "AORD";
    public const string MetadataEssi = "ESSI";
    public const string MetadataFtse = "FTSE";
    public const string MetadataUkx = "UKX";
    /// <summary>
    /// A symbol that starts with DSH also starts with DS, so both of these prefixes match it.
    /// </summary>
    public const string MetadataDs = "DS";
}
