/*
 * Builds a ProtoOASymbol for an instrument id from its contract details, mapping price precision,
 * pip position and quantity limits onto it. For one security type, when the contract has an
 * underlying id, it also resolves a market data route and may take the precision of the data
 * contract.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Models;

namespace WELVORO.InteractiveBrokers
{
    public sealed partial class InteractiveBrokersTwsClient
    {
        public async Task<ProtoOASymbol> GetSymbolDetailsAsync(long symbolId, CancellationToken cancellationToken)
        {
            // A zero or negative id returns null before any contract request is made.
            if (symbolId <= 0L)
            {
                return null;
            }

            ContractDetails details = await RequestContractDetailsAsync(symbolId, cancellationToken).ConfigureAwait(false);
            int digits = details.Digits;

            if (details.SecurityType == Resources.Messages.f() && details.UnderlyingId > 0L)
            {
                InteractiveBrokersMarketDataRoute route = await ResolveMarketDataRouteAsync(symbolId, cancellationToken).ConfigureAwait(false);
                if (route.UsesUnderlying)
                {
                    int baseDigits = digits;
                    ContractDetails dataDetails = await RequestContractDetailsAsync(route.DataConid, cancellationToken).ConfigureAwait(false);
                    // The larger digit count wins: a contract with 2 digits whose data contract
                    // has 4 ends up with 4.
                    digits = Math.Max(baseDigits, dataDetails.Digits);
                }
            }

            // Max throws on an empty sequence, so this needs at least one increment rule, even for
            // forex.
            int incrementDigits = details.Price.IncrementRules.Max(rule => GetIncrementDigits(rule));

            return new ProtoOASymbol
            {
                SymbolId = details.Id,
                Digits = digits,
                PipPosition = details.AssetClass == AssetClass.Forex
                    ? (details.Currency == Resources.Messages.ai() ? 2 : 4)
                    : incrementDigits,
                LotSize = ToExactLong(details.Quantity.UnitsPerLot, 1000000000L),
                MinVolume = ToExactLong(details.Quantity.MinimumQuantity, 1000000000L),
                StepVolume = ToExactLong(details.Quantity.QuantityStep, 1000000000L),
                MaxVolume = ToExactLong(details.Quantity.MaximumQuantity, 1000000000L)
            };
        }
    }
}
