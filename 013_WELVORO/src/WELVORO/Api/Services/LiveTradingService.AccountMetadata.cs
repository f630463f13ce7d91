/*
 * Binds a tracked position to one broker account and copies per-symbol contract data from live
 * sessions into it. ApplyAccountMetadata works out the provider, demo flag and account id from a
 * connection, optionally refined by a session, and stores a PositionAccountMetadata under the
 * position's stateLock only when MatchesConnection accepts it. ApplyAccountToSessions does the
 * same from an already resolved account tuple, then runs ApplySessionContracts on each session
 * with applyMetadata false, so the metadata it just wrote is not rebuilt per session.
 * ApplySessionContracts repeats the matching, then merges symbol names, digits, quantity and price
 * contracts keyed by broker symbol id, and applies a risk conversion rate.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using Google.Protobuf;
using Microsoft.Extensions.Options;
using ProtoOAApplicationAuthReq = OpenAPI.Net.ProtoOAApplicationAuthReq;
using ProtoHeartbeatEvent = OpenAPI.Net.ProtoHeartbeatEvent;
using ProtoOAAccountAuthReq = OpenAPI.Net.ProtoOAAccountAuthReq;
using ProtoOAAmendOrderReq = OpenAPI.Net.ProtoOAAmendOrderReq;
using ProtoOAAmendPositionSLTPReq = OpenAPI.Net.ProtoOAAmendPositionSLTPReq;
using ProtoOAClosePositionReq = OpenAPI.Net.ProtoOAClosePositionReq;
using ProtoOAErrorRes = OpenAPI.Net.ProtoOAErrorRes;
using ProtoOAExecutionEvent = OpenAPI.Net.ProtoOAExecutionEvent;
using ProtoOASymbolByIdReq = OpenAPI.Net.ProtoOASymbolByIdReq;
using ProtoOASymbolByIdRes = OpenAPI.Net.ProtoOASymbolByIdRes;
using ProtoOAOrderErrorEvent = OpenAPI.Net.ProtoOAOrderErrorEvent;
using ProtoOAGetTrendbarsReq = OpenAPI.Net.ProtoOAGetTrendbarsReq;
using ProtoOAGetTrendbarsRes = OpenAPI.Net.ProtoOAGetTrendbarsRes;
using ProtoOANewOrderReq = OpenAPI.Net.ProtoOANewOrderReq;
using ProtoOASubscribeSpotsReq = OpenAPI.Net.ProtoOASubscribeSpotsReq;
using ProtoOASymbol = OpenAPI.Net.ProtoOASymbol;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private void ApplyAccountMetadata(
        PositionKey position,
        LiveVenueConnectionOptions? explicitConnection,
        LiveSessionEntry? session = null)
    {
        // Market-data-only positions carry no account, so all three methods leave them untouched.
        if (position.isMarketDataOnly)
        {
            return;
        }

        if (IsMarketDataOnlyProvider(position.ProviderId))
        {
            return;
        }

        // A null connection becomes a normalized default, whose empty ProviderId makes the
        // position's own provider win below.
        var connection = (explicitConnection ?? new LiveVenueConnectionOptions()).Normalize();
        var providerId = TradingVenueIds.Normalize(
            value: string.IsNullOrWhiteSpace(value: connection.ProviderId)
                ? position.ProviderId
                : connection.ProviderId);
        // Checked again after resolution because the connection may name a different provider than
        // the position.
        if (IsMarketDataOnlyProvider(providerId))
        {
            return;
        }

        // With a session, its live state decides the demo flag and the connection's IsDemo is
        // ignored.
        var isDemo = session == null ? connection.IsDemo : !IsLiveSession(session: session);
        // For the numeric-account provider a positive AccountId is used as text, e.g. AccountId
        // 12345 gives "12345"; with zero or a negative AccountId, or for any other provider,
        // GetAccountIdentifier supplies the id.
        var accountId = providerId == Resources.ProviderCatalog.NumericAccountProviderId() && connection.AccountId > 0
            ? connection.AccountId.ToString(provider: CultureInfo.InvariantCulture)
            : connection.GetAccountIdentifier();
        // Without an account id no account key can be built, so any existing metadata stays as it
        // was.
        if (string.IsNullOrWhiteSpace(value: accountId))
        {
            return;
        }

        // A connection for another account must not relabel this position, so a mismatch returns
        // before anything is written.
        if (!MatchesConnection(position, providerId, isDemo, accountId, connection))
        {
            return;
        }

        var accountKey = LiveAccountKey.Build(providerId, isDemo, accountId);
        // The credential-profile provider takes its profile id from GetCredentialProfileId; other
        // providers use the connection's ProfileId as given.
        var profileId = providerId == Resources.ProviderCatalog.CredentialProfileProviderId()
            ? GetCredentialProfileId(options: connection)
            : connection.ProfileId;
        var metadataKey = BuildAccountMetadataKey(accountKey, profileId, null, position.Key);

        // Metadata, currency and readiness change together under stateLock, so a reader holding
        // the same lock sees them as one update.
        lock (position.stateLock)
        {
            position.PositionAccountMetadata = new PositionAccountMetadata(
                metadataKey,
                accountKey,
                isDemo,
                providerId,
                accountId,
                profileId,
                connection,
                connection.CredentialCacheAccountId);
            if (session != null)
            {
                // A blank session currency keeps the currency the position already has.
                if (!string.IsNullOrWhiteSpace(value: session.BrokerAccountCurrency))
                {
                    position.AccountCurrency = session.BrokerAccountCurrency;
                }

                // Readiness is only ever raised here, never cleared.
                if (IsSessionReady(session))
                {
                    position.isReady = true;
                }
            }
        }
    }

    private void ApplyAccountToSessions(
        PositionKey position,
        IReadOnlyList<LiveSessionEntry> sessions,
        (string accountKey, bool isDemo, string providerId, string accountId, bool hasProviderMatch,
            string? accountCurrency) account,
        LiveVenueConnectionOptions? explicitConnection,
        string? profileId)
    {
        if (position.isMarketDataOnly)
        {
            return;
        }

        if (IsMarketDataOnlyProvider(position.ProviderId))
        {
            return;
        }

        var connection = (explicitConnection ?? new LiveVenueConnectionOptions()).Normalize();
        // Same account check as ApplyAccountMetadata, but against the caller's tuple rather than
        // values derived from the connection.
        if (!MatchesConnection(position, account.providerId, account.isDemo, account.accountId, connection))
        {
            return;
        }

        var metadataKey = BuildAccountMetadataKey(account.accountKey, profileId, null, position.Key);
        // The tuple's currency wins; otherwise the first non-blank session currency is used, and
        // if there is none the position keeps its current currency.
        var accountCurrency = account.accountCurrency
                              ?? sessions.Select(selector: session => session.BrokerAccountCurrency)
                                  .FirstOrDefault(predicate: value => !string.IsNullOrWhiteSpace(value: value));

        lock (position.stateLock)
        {
            position.PositionAccountMetadata = new PositionAccountMetadata(
                metadataKey,
                account.accountKey,
                account.isDemo,
                account.providerId,
                account.accountId,
                profileId,
                connection,
                connection.CredentialCacheAccountId);
            if (!string.IsNullOrWhiteSpace(value: accountCurrency))
            {
                position.AccountCurrency = accountCurrency;
            }
        }

        foreach (var session in sessions)
        {
            // applyMetadata is false so the per-session pass only merges contracts, currency and
            // readiness, without replacing the metadata built from the tuple.
            ApplySessionContracts(position: position, session: session, applyMetadata: false);
        }
    }

    private void ApplySessionContracts(PositionKey position, LiveSessionEntry session, bool applyMetadata = true)
    {
        // Remote sessions contribute nothing to the position.
        if (session.IsRemote)
        {
            return;
        }

        if (position.isMarketDataOnly)
        {
            return;
        }

        if (IsMarketDataOnlyProvider(position.ProviderId))
        {
            return;
        }

        // Connection and demo flag come from the session itself, so each session is matched on its
        // own terms.
        var connection = GetVenueConnection(session: session);
        var providerId = TradingVenueIds.Normalize(
            value: string.IsNullOrWhiteSpace(value: connection.ProviderId)
                ? position.ProviderId
                : connection.ProviderId);
        var isDemo = !IsLiveSession(session: session);
        var accountId = providerId == Resources.ProviderCatalog.NumericAccountProviderId() && connection.AccountId > 0
            ? connection.AccountId.ToString(provider: CultureInfo.InvariantCulture)
            : connection.GetAccountIdentifier();
        if (string.IsNullOrWhiteSpace(value: accountId))
        {
            return;
        }

        if (!MatchesConnection(position, providerId, isDemo, accountId, connection))
        {
            return;
        }

        if (applyMetadata)
        {
            ApplyAccountMetadata(position: position, explicitConnection: connection, session: session);
        }

        // Readiness is set without taking stateLock, unlike AccountCurrency below.
        if (IsSessionReady(session))
        {
            position.isReady = true;
        }

        if (!string.IsNullOrWhiteSpace(value: session.BrokerAccountCurrency))
        {
            lock (position.stateLock)
            {
                position.AccountCurrency = session.BrokerAccountCurrency;
            }
        }

        // The session's primary symbol is recorded first; a BrokerSymbolId of zero or less means
        // there is none.
        if (session.BrokerSymbolId > 0)
        {
            var symbolName = GetBrokerSymbol(session).ToString();
            if (!string.IsNullOrWhiteSpace(value: symbolName))
            {
                position.SymbolNames[session.BrokerSymbolId] = symbolName;
            }

            if (session.QuantityContract is not null)
            {
                position.QuantityContracts[session.BrokerSymbolId] = session.QuantityContract;
            }

            if (session.PriceContract is not null)
            {
                position.PriceContracts[session.BrokerSymbolId] = session.PriceContract;
            }

            var symbolDetails = session.BrokerSymbolDetails;
            // Digits outside 0 to 18 are dropped, so a bad value never reaches the position's
            // precision map.
            if (symbolDetails is not null && symbolDetails.Digits >= 0 && symbolDetails.Digits <= 18)
            {
                position.SymbolDigits[session.BrokerSymbolId] = symbolDetails.Digits;
            }
        }

        // The session's own maps are merged next and overwrite any primary-symbol entry with the
        // same key; keys of zero or less are skipped.
        foreach (var item in session.SymbolNames)
        {
            if (item.Key > 0 && !string.IsNullOrWhiteSpace(value: item.Value))
            {
                position.SymbolNames[item.Key] = item.Value;
            }
        }

        foreach (var item in session.SymbolDigits)
        {
            if (item.Key > 0)
            {
                position.SymbolDigits[item.Key] = item.Value;
            }
        }

        foreach (var item in session.QuantityContracts)
        {
            if (item.Key > 0)
            {
                position.QuantityContracts[item.Key] = item.Value;
            }
        }

        foreach (var item in session.PriceContracts)
        {
            if (item.Key > 0)
            {
                position.PriceContracts[item.Key] = item.Value;
            }
        }

        string? riskValuationCurrency;
        decimal? riskConversionRate;
        // Currency and rate are read as one pair under ContractLock so a concurrent update cannot
        // mix an old currency with a new rate.
        lock (session.ContractLock)
        {
            riskValuationCurrency = session.RiskValuationCurrency;
            riskConversionRate = session.RiskConversionRate;
        }

        if (!string.IsNullOrWhiteSpace(value: riskValuationCurrency))
        {
            // Only a positive rate is applied; a null or zero rate leaves the position's
            // conversion unchanged.
            if (riskConversionRate is > 0)
            {
                ApplyConversionRate(session, riskValuationCurrency, riskConversionRate.Value, position);
            }
        }
    }
}
