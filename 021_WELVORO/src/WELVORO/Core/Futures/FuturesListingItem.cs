/*
 * Immutable record for one futures listing, continuous or dated, with its active contract.
 */
using System;

namespace WELVORO.Core.Futures;

public sealed record FuturesListingItem(
    string Symbol,
    string Root,
    string Description,
    bool IsContinuous,
    string ActiveContract,
    DateOnly? ExpirationDate,
    DateTime? RollDateUtc,
    int? ContractMonth);
