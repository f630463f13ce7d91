/*
 * Holds the per-symbol execution settings of the order manager: how quotes are resolved, which
 * quote was last observed, session and trading-hours hooks, contract size, leverage, the initial
 * margin basis, pip and tick sizes, price increment rules and quantity rules. Setters check their
 * input and write to per-symbol dictionaries. Getters throw when a required value was never set
 * instead of returning a default. Call order matters in two places: SetTickSize must run before
 * SetPriceIncrementRules, and a symbol may have a margin schedule or a per-contract margin, but
 * not both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine;
using WELVORO.Engine.Portfolio;
using WELVORO.Core;
namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
     /// <summary>
     /// Returns the source bid and ask unchanged only when the symbol's spread model is
     /// SourceBidAsk. Every other model builds a synthetic quote from one reference price. For
     /// example, with bid 1.1000, ask 1.1002, a non-SourceBidAsk model and bid-as-reference
     /// enabled, the reference is 1.1000; with it disabled, the reference is sourcePrice.
     /// </summary>
     public (decimal ExecutionBid, decimal ExecutionAsk) ResolveExecutionQuote(
         Symbol symbol, decimal sourcePrice, decimal? bidPrice, decimal? askPrice)
     {
         // A one-sided quote is rejected; both sides must be present or both absent.
         if (bidPrice.HasValue != askPrice.HasValue)
         {
             throw new InvalidDataException($"Quote requires both bid and ask for {symbol}.");
         }
         var hasSourceBidAsk = GetExecutionSpreadModel(symbol) == ExecutionSpreadModel.SourceBidAsk;
         // A symbol using SourceBidAsk cannot fall back to a synthetic quote, so it needs a real
         // quote.
         if (hasSourceBidAsk && !bidPrice.HasValue)
         {
             throw new InvalidDataException(
                 $"SourceBidAsk execution requires bid and ask quotes for {symbol}.");
         }
         if (bidPrice.HasValue)
         {
             if (bidPrice.Value <= 0M)
             {
                 throw new InvalidDataException($"Bid must be positive for {symbol}.");
             }
             // The null-forgiving operator holds because the check above ensures ask is present
             // whenever bid is.
             if (askPrice!.Value <= 0M)
             {
                 throw new InvalidDataException($"Ask must be positive for {symbol}.");
             }
             // An equal bid and ask is accepted, giving a zero spread.
             if (askPrice.Value < bidPrice.Value)
             {
                 throw new InvalidDataException($"Ask cannot be lower than bid for {symbol}.");
             }
 
             if (hasSourceBidAsk)
             {
                 return (bidPrice.Value, askPrice.Value);
             }
         }
 
         // With no bid supplied, sourcePrice is the reference even for symbols that prefer the
         // bid.
         var referencePrice = UsesBidAsSyntheticReference(symbol)
             ? bidPrice ?? sourcePrice
             : sourcePrice;
         return GetSyntheticQuote(symbol, referencePrice);
     }
 
     /// <summary>
     /// Overwrites the last observed quote for the symbol. It does not compare timestamps, so an
     /// older quote replaces a newer one.
     /// </summary>
     public void UpdateSubmissionQuote(
         Symbol symbol, DateTime timestamp, decimal bid, decimal ask)
     {
         ArgumentNullException.ThrowIfNull(symbol);
         // Local and Unspecified timestamps are rejected rather than converted.
         if (timestamp.Kind != DateTimeKind.Utc)
         {
             throw new ArgumentException("Quote timestamp must be UTC.",
                 nameof(timestamp));
         }
 
         if (bid <= 0M || ask <= 0M)
         {
             throw new ArgumentException("Quotes must be positive and ask cannot be lower than bid.");
         }
 
         if (ask < bid)
         {
             throw new ArgumentException("Quotes must be positive and ask cannot be lower than bid.");
         }
 
         _observedQuotes[symbol] = new ObservedQuote(timestamp, bid, ask);
     }
 
     public void SetClosePriceFunction(Func<Position, decimal> getCurrentClosePrice)
     {
         // Unlike the hooks below, this function must not be null.
         _getCurrentClosePrice = getCurrentClosePrice
             ?? throw new ArgumentNullException(nameof(getCurrentClosePrice));
     }

     /// <summary>
     /// Passing null clears the hook.
     /// </summary>
     public void SetMarketOpenFunction(Func<Symbol, DateTime, bool>? isMarketOpen)
     {
         _isMarketOpen = isMarketOpen;
     }

     public void SetExecutionSession(Symbol symbol, BacktestExecutionSession? executionSession)
     {
         ArgumentNullException.ThrowIfNull(symbol);
         // Null removes the symbol's entry instead of storing a null session.
         if (executionSession is null)
         {
             _executionSessions.Remove(symbol);
             return;
         }

         _executionSessions[symbol] = executionSession;
     }

     public void SetEnforceTradingHours(Symbol symbol, bool enforce)
     {
         _enforceTradingHours[symbol] = enforce;
     }

     /// <summary>
     /// Works the same way as SetExecutionSession: a value is stored, and null removes the symbol's
     /// entry.
     /// </summary>
     public void SetFillStyle(Symbol symbol, FillStyle? fillStyle)
     {
         if (fillStyle.HasValue)
         {
             _fillStyles[symbol] = fillStyle.Value;
             return;
         }

         _fillStyles.Remove(symbol);
     }

     public bool GetEnforceTradingHours(Symbol symbol)
     {
         // A symbol that was never configured reports false.
         return _enforceTradingHours.TryGetValue(symbol, out var enforce) && enforce;
     }

    /// <summary>
    /// Sets a function that returns whether the broker is within active trading hours
    /// for a symbol at a given UTC time.
    /// </summary>
    public void SetTradingHoursOpenFunction(Func<Symbol, DateTime, bool>? isTradingHoursOpen)
    {
        _isTradingHoursOpen = isTradingHoursOpen;
    }

    public void SetContractSize(Symbol symbol, decimal contractSize)
    {
        if (contractSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(contractSize));
        }

        _contractSizes[symbol] = contractSize;
        // Among these setters, only this one bumps _portfolioInputVersion, so changing leverage,
        // margin, pip or tick settings leaves the version unchanged.
        _portfolioInputVersion++;
    }

    public decimal GetContractSize(Symbol symbol)
    {
        if (!_contractSizes.TryGetValue(symbol, out var contractSize))
        {
            throw new InvalidOperationException($"Missing ContractSize for {symbol}.");
        }

        return contractSize;
    }

    public void SetLeverage(Symbol symbol, decimal leverage)
    {
        if (leverage <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(leverage));
        }

        _leverages[symbol] = leverage;
    }

    public decimal GetLeverage(Symbol symbol)
    {
        if (!_leverages.TryGetValue(symbol, out var leverage))
        {
            throw new InvalidOperationException($"Missing Leverage for {symbol}.");
        }

        return leverage;
    }

    /// <summary>
    /// Calling this again replaces the symbol's schedule, but it fails if a per-contract margin was
    /// set first.
    /// </summary>
    public void SetMarginSchedule(Symbol symbol, MarginScheduleConfig schedule)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(schedule);
        var resolved = ResolveScheduleForSymbol(symbol);
        // When a schedule is already resolved for the symbol, the new schedule's
        // ExecutionAccountId must match that schedule's Config.Id exactly, using an ordinal,
        // case-sensitive comparison.
        if (resolved != null &&
            !string.Equals(resolved.Config.Id, schedule.ExecutionAccountId,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Cannot attach margin schedule '{schedule.Id}' to {symbol}.");
        }

        if (_marginPerContract.ContainsKey(symbol))
        {
            throw new InvalidOperationException(
                $"{symbol} already has InitialMarginPerContract configured. " +
                "Configure exactly one initial margin basis per symbol.");
        }

        _marginSchedules[symbol] = schedule;
    }

    public void SetInitialMarginPerContract(
        Symbol symbol,
        decimal marginPerContract)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        if (marginPerContract <= 0m)
        {
            throw new ArgumentOutOfRangeException(
                nameof(marginPerContract), marginPerContract,
                "InitialMarginPerContract must be positive.");
        }

        // Mirrors the check in SetMarginSchedule, so whichever basis is set first locks out the
        // other.
        if (_marginSchedules.ContainsKey(symbol))
        {
            throw new InvalidOperationException(
                $"{symbol} already has a named margin schedule attached. " +
                "Configure exactly one initial margin basis per symbol.");
        }

        _marginPerContract[symbol] = marginPerContract;
    }

    public decimal? GetInitialMarginPerContract(Symbol symbol)
    {
        return _marginPerContract.TryGetValue(
            symbol, out var marginPerContract)
            ? marginPerContract
            : null;
    }

    /// <summary>
    /// Reports the recalculation mode from the symbol's margin setup. A named schedule supplies its
    /// own mode, a per-contract margin counts as LockedAtFill, and a symbol with neither returns
    /// false with mode still set to LockedAtFill.
    /// </summary>
    private bool TryGetMarginScheduleRecalculationMode(
        Symbol symbol,
        out MarginRecalculationMode mode)
    {
        if (_marginSchedules.TryGetValue(symbol, out var schedule))
        {
            mode = schedule.RecalculationMode;
            return true;
        }

        if (_marginPerContract.ContainsKey(symbol))
        {
            mode = MarginRecalculationMode.LockedAtFill;
            return true;
        }

        mode = MarginRecalculationMode.LockedAtFill;
        return false;
    }

    public void SetPipSize(Symbol symbol, decimal pipSize)
    {
        if (pipSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pipSize));
        }

        _pipSizes[symbol] = pipSize;
    }

    public decimal GetPipSize(Symbol symbol)
    {
        if (!_pipSizes.TryGetValue(symbol, out var pipSize))
        {
            throw new InvalidOperationException($"Missing PipSize for {symbol}.");
        }

        return pipSize;
    }

    public void SetTickSize(Symbol symbol, decimal tickSize)
    {
        if (tickSize <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(tickSize));
        }

        _tickSizes[symbol] = tickSize;
        // Resets the price contract to a single fixed increment. This discards any increment rules
        // set earlier, so SetPriceIncrementRules must be called after this method.
        _priceContracts[symbol] = CreatePriceContractEntry(LiveBrokerPriceContract.Fixed(
            tickSize,
            $"PriceContract {symbol}"));
    }

    public void SetPriceIncrementRules(Symbol symbol, IReadOnlyList<PriceIncrementRule> rules)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(rules);
        // The rules are copied into a new array, so later changes to the caller's list do not
        // affect the stored contract.
        var contract = new LiveBrokerPriceContract { IncrementRules = rules.ToArray() }.EnsureValid(
            $"PriceContract {symbol}");
        // Throws if no tick size has been set yet. The tiered contract's minimum must equal the
        // fixed tick: for example, a tick of 0.01 with rules whose smallest increment is 0.005
        // throws InvalidDataException.
        var previousMinimum = GetTickSize(symbol);
        if (contract.MinimumIncrement != previousMinimum)
        {
            throw new InvalidDataException(
                $"PriceIncrementRules[{symbol}] changes the symbol's minimum tick after strategy " +
                $"dependencies captured {previousMinimum:G29}; minimum is {contract.MinimumIncrement:G29}.");
        }

        _priceContracts[symbol] = CreatePriceContractEntry(contract);
    }

    public decimal GetTickSize(Symbol symbol)
    {
        if (!_tickSizes.TryGetValue(symbol, out var tickSize))
        {
            throw new InvalidOperationException($"Missing TickSize for {symbol}.");
        }

        return tickSize;
    }

    /// <summary>
    /// Returns the increment that applies at a given price, taken from the symbol's price contract
    /// rather than the fixed tick. A price of zero is allowed.
    /// </summary>
    public decimal GetTickSize(
        Symbol symbol,
        decimal price)
    {
        if (price < 0m)
        {
            throw new ArgumentOutOfRangeException(
                nameof(price),
                "Price cannot be negative.");
        }

        // Any symbol configured through SetTickSize already has an entry here, so this mainly
        // fails for symbols never given a tick size.
        if (!_priceContracts.TryGetValue(symbol, out var entry))
        {
            throw new InvalidOperationException(
                $"Missing PriceIncrementRules for {symbol}.");
        }

        return entry.Contract.ResolveIncrement(price);
    }

    public void SetQuantityRules(
        Symbol symbol,
        decimal unitsPerLot,
        OrderQuantityUnit quantityUnit,
        decimal quantityStep,
        decimal minimumQuantity,
        decimal maximumQuantity,
        bool enforceQuantityStep)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        if (unitsPerLot <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(unitsPerLot));
        }

        if (quantityStep <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(quantityStep));
        }

        // A minimum of zero is allowed, but the maximum must be positive and at least the minimum;
        // equal minimum and maximum are allowed.
        if (minimumQuantity < 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumQuantity));
        }

        if (maximumQuantity <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumQuantity));
        }

        if (maximumQuantity < minimumQuantity)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumQuantity));
        }

        // Replaces any earlier quantity rules for the symbol.
        _quantityRules[symbol] = new SymbolQuantityRules(
            unitsPerLot,
            quantityUnit,
            quantityStep,
            minimumQuantity,
            maximumQuantity,
            enforceQuantityStep);
    }
}
