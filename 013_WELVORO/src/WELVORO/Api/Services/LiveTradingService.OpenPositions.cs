/*
 * Builds per-account open-position rows from live broker sessions and works out the figures used
 * to value them in the account currency. BuildOpenPosition maps a broker position onto a symbol id
 * and a long/short side. SelectBrokerForSymbol picks the session that can price a symbol.
 * CalculatePositionPnl and the two Resolve*Conversion methods each produce a rate to the account
 * currency, from different sources. GetExecutionAccounts reports execution accounts from engine
 * snapshots or cached ones, and ValidateVenueConnection rejects a session connected to a different
 * account than the one configured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService: Services.AccountFigures.IAccountFiguresTargetSource, IDisposable, Services.Notifications.INotificationActionExecutor
{
    /// <summary>
    /// Sessions whose primary BrokerSymbolId equals symbolId are tried first, since ordering by a
    /// bool puts true before false. The first session that yields a price wins. If none does, the
    /// first session that knows the symbol at all is returned with a null price. The session is
    /// null when no candidate knows the symbol.
    /// </summary>
    private (LiveSessionEntry, decimal?) SelectBrokerForSymbol(IReadOnlyList<LiveSessionEntry> candidates, long symbolId, string side = null)
    {
        LiveSessionEntry fallback = null;
        foreach (var candidate in candidates.OrderByDescending(session => session.BrokerSymbolId == symbolId))
        {
            // A session counts only if it has a quantity contract for the symbol or trades it as
            // its primary symbol.
            if (!candidate.SymbolQuantityContracts.ContainsKey(symbolId) && candidate.BrokerSymbolId != symbolId)
                continue;

            if (fallback == null)
                fallback = candidate;

            decimal? price = ResolveLastPrice(candidate, symbolId, side);
            if (price.HasValue)
                return (candidate, price.Value);
        }

        return (fallback, null);
    }

    private AccountOpenPosition BuildOpenPosition(LiveSessionEntry session, LivePositionDto position)
    {
        // Symbol names are matched case-insensitively. FirstOrDefault yields 0 when no name
        // matches.
        long symbolId = session.BrokerSymbolNames
            .Where(entry => string.Equals(entry.Value, position.Symbol, StringComparison.OrdinalIgnoreCase))
            .Select(entry => entry.Key)
            .FirstOrDefault();

        // When the name lookup finds nothing, the session's own symbol is used instead, provided
        // it carries the same name.
        if (symbolId == 0L && string.Equals(GetSessionSymbol(session).ToString(), position.Symbol, StringComparison.OrdinalIgnoreCase))
            symbolId = session.BrokerSymbolId;

        var openPosition = new AccountOpenPosition(
            position.PositionId,
            symbolId,
            position.Symbol,
            string.Equals(position.Side, Messages.ErrorText.ShortSide(), StringComparison.OrdinalIgnoreCase) ? Messages.ErrorText.ShortSide() : Messages.ErrorText.LongSide(),
            position.VolumeUnits,
            position.EntryPrice,
            position.CurrentPrice,
            position.UnrealizedPnl,
            null,
            null);

        // A valuation currency is attached only when the broker gave a current price but no PnL,
        // so the caller has to value the position itself.
        if (position.UnrealizedPnl.HasValue || !position.CurrentPrice.HasValue)
            return openPosition;

        return openPosition with { ValuationCurrency = ResolveValuationCurrency(session, position.Symbol) };
    }

    /// <summary>
    /// Returns the ratio of the broker's reported PnL to the PnL computed in the symbol's native
    /// terms, which works as an implied conversion rate. For example, a long from 1.10 to 1.12 with
    /// a converted volume of 100000 and multiplier 1 gives 2000. A reported PnL of 1800 then gives
    /// 0.9.
    /// </summary>
    private decimal? CalculatePositionPnl(PositionKey account, AccountOpenPosition position)
    {
        if (position is null || !position.UnrealizedPnl.HasValue || !position.CurrentPrice.HasValue || position.Volume <= 0L)
            return null;

        decimal unrealizedPnl = position.UnrealizedPnl.Value;
        decimal currentPrice = position.CurrentPrice.Value;

        LiveBrokerQuantityContract contract = null;
        // The first local session holding a contract for the symbol wins. Remote sessions are
        // skipped, and the account's own contracts are used only when no local session has one.
        foreach (var session in sessions.Values)
        {
            if (session.IsRemote)
                continue;

            if (session.SymbolQuantityContracts.TryGetValue(position.SymbolId, out var sessionContract))
            {
                contract = sessionContract;
                break;
            }
        }

        if (contract == null)
            contract = account.QuantityContracts.GetValueOrDefault(position.SymbolId);

        if (contract == null)
            return null;

        decimal priceMove = string.Equals(position.Side, Messages.ErrorText.ShortSide(), StringComparison.OrdinalIgnoreCase)
            ? position.EntryPrice - currentPrice
            : currentPrice - position.EntryPrice;

        decimal nativePnl = priceMove * contract.ConvertTransportToNative(position.Volume) * contract.ContractMultiplier;
        // A zero native PnL (price unchanged) would divide by zero, so no rate is given.
        if (nativePnl == decimal.Zero)
            return null;

        decimal conversionRate = unrealizedPnl / nativePnl;
        // A zero or negative ratio, such as when the broker's PnL and the computed PnL differ in
        // sign, is rejected as unusable.
        if (!(conversionRate > decimal.Zero))
            return null;

        return conversionRate;
    }

    /// <summary>
    /// Returns (rate, note, error). A rate of 1 means no conversion is needed or possible. A
    /// positive rate comes with a descriptive note. A rate of 0 comes with a missing-rate message.
    /// </summary>
    private (decimal, string, string) ResolveCurrencyConversion(LiveSessionEntry session, string symbol)
    {
        string accountCurrency = session.BrokerAccountCurrency;
        string valuationCurrency = ResolveValuationCurrency(session, symbol);

        if (string.IsNullOrWhiteSpace(valuationCurrency)
            || string.IsNullOrWhiteSpace(accountCurrency)
            || string.Equals(valuationCurrency, accountCurrency, StringComparison.OrdinalIgnoreCase))
        {
            return (decimal.One, null, null);
        }

        // The rate comes from the session's shared broker data. Only a positive value is accepted.
        decimal? rate = FindSharedBrokerBalance(session, valuationCurrency, accountCurrency);
        if (rate.HasValue && rate.GetValueOrDefault() > decimal.Zero)
        {
            return (rate.GetValueOrDefault(),
                $"{symbol}{Messages.ErrorText.RateNoteSeparator()}{valuationCurrency}{Messages.ErrorText.RateNoteArrow()}{accountCurrency}{Messages.ErrorText.RateNoteSuffix()}",
                null);
        }

        return (decimal.Zero, null,
            $"{Messages.ErrorText.MissingRatePrefix()}{valuationCurrency}{Messages.ErrorText.RatePairSeparator()}{accountCurrency}{Messages.ErrorText.RateSymbolSeparator()}{symbol}");
    }

    /// <summary>
    /// Returns the same (rate, note, error) shape as ResolveCurrencyConversion, but takes the rate
    /// from the account's conversion-rate lookup for a profile.
    /// </summary>
    private (decimal, string, string) ResolveProfileConversion(PositionKey account, string profileId, string symbol)
    {
        string accountCurrency;
        // The account currency is read under the account's state lock, so it is consistent with
        // other writers of that state.
        lock (account.stateLock)
        {
            accountCurrency = account.AccountCurrency;
        }

        string valuationCurrency = ResolveProfileValuationCurrency(account, profileId, symbol);

        // For Open API providers, an unknown currency is reported as an error with rate 0 instead
        // of being treated as rate 1.
        if (CTraderVenueSupport.IsOpenApiProvider(account.ProviderId)
            && (string.IsNullOrWhiteSpace(accountCurrency) || string.IsNullOrWhiteSpace(valuationCurrency)))
        {
            return (decimal.Zero, null, Messages.ErrorText.UnknownCurrencyPrefix() + symbol + Messages.ErrorText.UnknownCurrencySuffix());
        }

        if (string.IsNullOrWhiteSpace(accountCurrency)
            || string.IsNullOrWhiteSpace(valuationCurrency)
            || string.Equals(valuationCurrency, accountCurrency, StringComparison.OrdinalIgnoreCase))
        {
            return (decimal.One, null, null);
        }

        // The pair key is valuation then account currency, trimmed and upper-cased, so lookups do
        // not depend on the case or spacing of the stored currencies.
        string pair = valuationCurrency.Trim().ToUpperInvariant() + Messages.ErrorText.CurrencyPairSeparator() + accountCurrency.Trim().ToUpperInvariant();
        decimal? rate = GetConversionRate(account, pair);
        // Any value returned by GetConversionRate is used as it is. Only a missing value produces
        // the error.
        if (rate.HasValue)
        {
            return (rate.GetValueOrDefault(),
                $"{symbol}{Messages.ErrorText.RateNoteSeparator()}{valuationCurrency}{Messages.ErrorText.RateNoteArrow()}{accountCurrency}{Messages.ErrorText.RateNoteSuffix()}",
                null);
        }

        return (decimal.Zero, null,
            $"{Messages.ErrorText.MissingRatePrefix()}{valuationCurrency}{Messages.ErrorText.RatePairSeparator()}{accountCurrency}{Messages.ErrorText.RateSymbolSeparator()}{symbol}");
    }

    private static void ValidateVenueConnection(LiveSessionEntry session, LiveVenueConnectionOptions options)
    {
        // A null or empty configured account id disables the check.
        string configuredAccountId = ResolveConfiguredAccountId(options);
        if (configuredAccountId == null || configuredAccountId.Length == 0)
            return;

        // The check is case-insensitive. A session with no broker client never matches and so
        // throws.
        if (string.Equals(configuredAccountId, session.BrokerClient?.AccountIdentifier, StringComparison.OrdinalIgnoreCase))
            return;

        throw new InvalidDataException(
            $"{Messages.ErrorText.AccountMismatchPrefix()}{options.ProviderId}{Messages.ErrorText.AccountMismatchConfigured()}{configuredAccountId}{Messages.ErrorText.AccountMismatchConnected()}{session.BrokerClient?.AccountIdentifier}{Messages.ErrorText.AccountMismatchSuffix()}");
    }

    private IReadOnlyList<LiveExecutionAccountDto> GetExecutionAccounts(LiveSessionEntry session)
    {
        var context = new ExecutionAccountContext();
        context.Session = session;

        // Remote sessions report the execution accounts from their last remote status, or an empty
        // list.
        if (context.Session.IsRemote)
            return context.Session.RemoteStatus?.ExecutionAccounts ?? Array.Empty<LiveExecutionAccountDto>();

        IReadOnlyList<LiveExecutionAccountRequest> requests = ResolveExecutionAccountRequests(context.Session.Request, ResolveSessionVenue(context.Session));
        var engine = context.Session.Engine;
        // The cached snapshots are the default result whenever a fresh read is not possible.
        context.Snapshots = context.Session.LastAccountSnapshots;

        if (context.Session.Status == LiveSessionStatus.Running
            && context.Session.IsEngineReady
            && engine != null
            && Monitor.TryEnter(context.Session.EngineGate))
        {
            try
            {
                // The state is checked again under the lock because the session may have stopped
                // or swapped its engine between the first check and acquiring the gate.
                if (context.Session.Status == LiveSessionStatus.Running
                    && context.Session.IsEngineReady
                    && ReferenceEquals(context.Session.Engine, engine))
                {
                    context.Snapshots = engine.Orders.GetExecutionAccountSnapshots(context.ResolvePositionValue);
                    // A successful read replaces the cache, so later calls that cannot take the
                    // gate see these snapshots.
                    context.Session.LastAccountSnapshots = context.Snapshots;
                }
            }
            finally
            {
                Monitor.Exit(context.Session.EngineGate);
            }
        }

        context.ApprovedAccounts = context.Session.ApprovedExecutionAccounts;
        // Each configured request produces one account row, built from the snapshots and the
        // approved accounts held in the context.
        return requests.Select(context.ToExecutionAccount).ToArray();
    }
}
