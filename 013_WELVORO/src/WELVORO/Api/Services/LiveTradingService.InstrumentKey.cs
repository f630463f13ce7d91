/*
 * Declares, inside the partial LiveTradingService, a partial InstrumentRequest record and the
 * InstrumentKey record that bundles an instrument's symbol, account, provider, contract details
 * and role.
 */
using System;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Api.Services
{
    public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
    {
        private sealed partial record InstrumentRequest;

        /// <summary>
        /// Record equality and hashing cover all twelve components, so keys differ if any one
        /// differs. Strings compare ordinally and case-sensitively, a null TickSize differs from a
        /// set one, and Quantity uses its own Equals.
        /// </summary>
        internal sealed record InstrumentKey(
            string Symbol,
            string AssetFamily,
            string QuoteCurrency,
            string Account,
            string Provider,
            string TradingHours,
            decimal? TickSize,
            int? ContractMonth,
            DateOnly? ExpirationDate,
            decimal? SyntheticBasePrice,
            LiveBrokerQuantityContract Quantity,
            string Role);
    }
}
