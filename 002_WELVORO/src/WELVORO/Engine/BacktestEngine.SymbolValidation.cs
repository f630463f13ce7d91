/*
 * Validates a backtest's symbol configuration and works out how each symbol's bars are aligned
 * when consolidated. The alignment comes from an explicit setting first, then from the market when
 * the day start is taken from the data feed, and otherwise from the broker of the symbol's quote
 * execution account. GetConsolidationAlignment looks the alignment up per symbol in xf and throws
 * for a symbol that is not there. Each validator throws InvalidOperationException or
 * InvalidDataException on the first rule that fails.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Consolidation;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine  :  IAlgorithmExecutionContext {
   ///Resolves the bar-period alignment used when consolidating the bars of a configured symbol.
   internal static BarPeriodAlignment ResolveConsolidationAlignment(BacktestConfig config,SymbolConfig configuredSymbol) {
      // An explicitly configured alignment takes precedence over every derived rule below.
      if(configuredSymbol.BarAlignment is BarPeriodAlignment configuredAlignment)
         return configuredAlignment;
      if(configuredSymbol.DayStartFromDataFeed) {
         // For example, a USA equity gets the New York equity calendar, while a USA symbol of any
         // other asset class falls to Utc.
         return configuredSymbol.Symbol.Market switch {
            Market.USA => configuredSymbol.Symbol.AssetClass==AssetClass.Equity ? BarPeriodAlignment.NewYorkEquityCalendar : BarPeriodAlignment.Utc,
            Market.Forex => BarPeriodAlignment.CTraderCalendar,
            Market.Cme or Market.Cbot => BarPeriodAlignment.CmeGlobex,
            _ => BarPeriodAlignment.Utc
         };
      }
      // Single throws unless exactly one execution account matches the symbol's quote account id.
      ExecutionAccountConfig account  = config.ExecutionAccounts.Single(item => item.ExecutionAccountId==configuredSymbol.QuoteExecutionAccountId);
      Market market  = configuredSymbol.Symbol.Market;
      // CME and CBOT markets, or any futures venue broker, resolve to CmeGlobex before the cTrader
      // checks run.
      if(market is Market.Cme or Market.Cbot || TradingVenueIds.IsFuturesVenue(account.BrokerId))
         return BarPeriodAlignment.CmeGlobex;
      string brokerId  = account.BrokerId;
      // Every broker other than the two cTrader venues falls back to Utc.
      if(brokerId!=TradingVenueIds.CTraderDemo && brokerId!=TradingVenueIds.CTraderLive)
         return BarPeriodAlignment.Utc;
      // On cTrader, forex uses the cTrader calendar, and every other market uses cTrader alignment
      // shifted by the configured session start offset.
      return market==Market.Forex ? BarPeriodAlignment.CTraderCalendar : BarPeriodAlignment.CTrader(config.SessionStartOffset);
   }

   private BarPeriodAlignment GetConsolidationAlignment(Symbol symbol) {
      return xf.TryGetValue(symbol,out BarPeriodAlignment alignment) ? alignment : throw new InvalidOperationException($"Symbol '{symbol}' is not configured for the current backtest.");
   }

   private static Symbol ValidateStandardBacktestSymbols(BacktestConfig config) {
      ValidateContractCode(config.PrimaryInstrumentId,"Backtest primary instrument id");
      // Members flagged BackAdjustedContractsContinuity are left out of the count, and exactly one
      // remaining member must exist.
      SymbolConfig[] standardMembers  = config.Symbols.Where(symbol => !symbol.BackAdjustedContractsContinuity).ToArray();
      int memberCount  = standardMembers.Length;
      if(memberCount==0)
         throw new InvalidOperationException($"Backtest configuration '{config.PrimaryInstrumentId}' must contain at least one standard member instrument.");
      if(memberCount!=1)
         throw new InvalidOperationException($"Backtest configuration '{config.PrimaryInstrumentId}' contains more than one standard member. Standard backtests model one instrument; register each instrument separately, or pass it directly as the single backtest symbol.");
      return standardMembers[0].Symbol;
   }

   private static void ValidateContractCode(string? value,string configurationId) {
      // Comparing against the trimmed value rejects text that is not blank but is padded, such as
      // " ES".
      if(string.IsNullOrWhiteSpace(value) || !string.Equals(value,value.Trim(),StringComparison.Ordinal))
         throw new InvalidOperationException(configurationId+" must not be empty and must not have leading or trailing whitespace. Trim the contract code before configuring the backtest.");
   }

   private static void ValidateContractCodeComponent(string value,string configurationId) {
      // "EUR" and "X12" pass. "EU", "EURO" and "E-R" fail.
      if(value.Length!=3 || value.Any(static character => !char.IsAsciiLetterOrDigit(character)))
         throw new InvalidOperationException(configurationId+" must contain exactly three characters, and only ASCII letters and decimal digits.");
   }

   ///Validates one promoted standard symbol component: futures components by their length, all other asset classes as a three-character contract code.
   private static void ValidateStandardSymbolTimeComponent(string value,AssetClass assetClass,string configurationId) {
      // Non-futures components must be exactly three ASCII letters or digits.
      if(assetClass!=AssetClass.Futures) {
         ValidateContractCodeComponent(value,configurationId);
         return;
      }
      // A null futures component is accepted without further checks.
      if(value is null)
         return;
      int length  = value.Length;
      // Both bounds are inclusive, so lengths 2 and 12 are accepted.
      if(length<2 || length>12)
         throw new InvalidOperationException(configurationId+" contains a futures delivery-month or delivery-year component that must have between two and twelve characters.");
   }

   private static void ValidateCorporateActionSourceFingerprint(Symbol symbol,WELVORO.Data.Loading.CorporateActionSourceFingerprint fingerprint) {
      ArgumentNullException.ThrowIfNull(fingerprint,nameof(fingerprint));
      // The label must be non-blank, at most 512 characters, and free of slashes, backslashes,
      // "..", and colons, so it can only be a bare file name. The digest must be 64 hex
      // characters, which is the length of a SHA-256 hash in hex.
      if(string.IsNullOrWhiteSpace(fingerprint.SourceLabel) || fingerprint.SourceLabel.Length>512 || fingerprint.SourceLabel.Contains('/') || fingerprint.SourceLabel.Contains('\\') || fingerprint.SourceLabel.Contains("..",StringComparison.Ordinal) || fingerprint.SourceLabel.Contains(':',StringComparison.Ordinal) || fingerprint.Sha256.Length!=64 || !fingerprint.Sha256.All(static character => Uri.IsHexDigit(character)))
         throw new InvalidDataException($"Corporate-action source for '{symbol}' must carry a lowercase SHA-256 digest and a bounded basename-only SourceLabel.");
   }

   private static void ValidateHistoricalCashDividend(BacktestConfig config,SymbolConfig configuredSymbol,WELVORO.Data.Loading.HistoricalCashDividendAction action) {
      // A dividend paid after the backtest end date is ignored.
      if(action.PayDateUtc>config.EndDate)
         return;
      string accountCurrency  = config.ExecutionAccounts.Single(account => account.ExecutionAccountId==configuredSymbol.QuoteExecutionAccountId).AccountCurrency;
      // The dividend passes if its currency equals the account currency (ordinal comparison), or
      // if a conversion route exists from that currency to the account currency with exactly the
      // same pay date.
      if(string.Equals(action.Currency,accountCurrency,StringComparison.Ordinal) || config.CurrencyConversionRoutes.Any(route => String.Equals(route.SourceCurrency,action.Currency,StringComparison.Ordinal) && String.Equals(route.DestinationCurrency,accountCurrency,StringComparison.Ordinal) && route.PayDateUtc==action.PayDateUtc))
         return;
      throw new InvalidOperationException($"Corporate action '{action.Id}' for symbol {configuredSymbol.Symbol} pays in currency {action.Currency}, which does not match account currency {accountCurrency}, and no exact historical conversion route with pay-date {action.PayDateUtc:yyyy-MM-dd} is registered.");
   }
}
