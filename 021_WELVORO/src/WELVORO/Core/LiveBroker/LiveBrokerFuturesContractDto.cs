/*
 * Converts futures contract specifications to and from a wire DTO. From copies every field of a
 * FuturesContractSpec without checking it, while ToSpec checks the DTO's fields one at a time and
 * throws InvalidDataException at the first one that fails. A spec is built only after every check
 * passes. A spec turned into a DTO can therefore still throw when it is converted back.
 */
using WELVORO.Core.Futures;

namespace WELVORO.Core.LiveBroker;

public sealed class LiveBrokerFuturesContractDto
{
    public required string ProviderId { get; init; }
    public required string Symbol { get; init; }
    public required string Exchange { get; init; }
    public required string Root { get; init; }
    public int? ContractMonth { get; init; }
    public DateOnly? ExpirationDate { get; init; }
    public DateOnly? FirstTradingDate { get; init; }
    public required decimal PointValue { get; init; }
    public required decimal TickSize { get; init; }
    public required int PriceDigits { get; init; }
    public required string Currency { get; init; }
    public string? Description { get; init; }
    public string? SettlementMethod { get; init; }
    public string? InstrumentType { get; init; }
    public List<LiveBrokerFuturesTickRuleDto>? TickRules { get; init; }
    public long? OpenInterest { get; init; }
    public long? Volume { get; init; }

    /// <summary>
    /// A null spec throws ArgumentNullException. A null TickRules stays null. Otherwise each rule
    /// is copied into a new LiveBrokerFuturesTickRuleDto in a fresh list, so the DTO does not share
    /// the spec's list.
    /// </summary>
    public static LiveBrokerFuturesContractDto From(FuturesContractSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        return new LiveBrokerFuturesContractDto
        {
            ProviderId = spec.ProviderId,
            Symbol = spec.Symbol,
            Exchange = spec.Exchange,
            Root = spec.Root,
            ContractMonth = spec.ContractMonth,
            ExpirationDate = spec.ExpirationDate,
            FirstTradingDate = spec.FirstTradingDate,
            PointValue = spec.PointValue,
            TickSize = spec.TickSize,
            PriceDigits = spec.PriceDigits,
            Currency = spec.Currency,
            Description = spec.Description,
            SettlementMethod = spec.SettlementMethod,
            InstrumentType = spec.InstrumentType,
            TickRules = spec.TickRules?.Select(static e => new LiveBrokerFuturesTickRuleDto
            {
                FromPrice = e.FromPrice,
                TickSize = e.TickSize
            }).ToList(),
            OpenInterest = spec.OpenInterest,
            Volume = spec.Volume
        };
    }

    /// <summary>
    /// The checks run in a fixed order: the four identifiers, contract month, point value, tick
    /// size, price digits, currency, tick rules, and then the counts. The first failure throws
    /// InvalidDataException, and its message names the symbol where one is available.
    /// </summary>
    public FuturesContractSpec ToSpec()
    {
        if (string.IsNullOrWhiteSpace(ProviderId))
        {
            throw new InvalidDataException("providerId is required.");
        }

        if (string.IsNullOrWhiteSpace(Symbol))
        {
            throw new InvalidDataException("symbol is required for every futures contract DTO.");
        }

        if (string.IsNullOrWhiteSpace(Exchange))
        {
            throw new InvalidDataException("exchange is required.");
        }

        if (string.IsNullOrWhiteSpace(Root))
        {
            throw new InvalidDataException("root is required.");
        }

        // A null ContractMonth skips this check. For example, 202403 gives month 3 and passes.
        // 202413 gives month 13 and fails, and 189912 fails because it is below 190001.
        if (ContractMonth is { } contractMonth)
        {
            var month = contractMonth % 100;
            if (contractMonth is < 190001 or > 299912 || month is < 1 or > 12)
            {
                throw new InvalidDataException($"Contract '{Symbol}' contractMonth {contractMonth} must be a valid yyyyMM value.");
            }
        }

        if (PointValue <= 0m)
        {
            throw new InvalidDataException($"contract '{Symbol}' pointValue must be positive.");
        }

        if (TickSize <= 0m)
        {
            throw new InvalidDataException($"contract '{Symbol}' tickSize must be positive.");
        }

        var priceDigits = PriceDigits;
        // The range 0..28 matches the largest scale that a decimal value can hold.
        if (priceDigits is < 0 or > 28)
        {
            throw new InvalidDataException($"""Contract '{Symbol}' priceDigits must be in range 0..28.""");
        }

        if (string.IsNullOrWhiteSpace(Currency))
        {
            throw new InvalidDataException("currency is required.");
        }

        // A null or empty list passes. Otherwise, any null entry or any entry whose tick size is
        // zero or negative rejects the whole contract.
        if (TickRules is { Count: > 0 } && TickRules.Any(static r => r is null || r.TickSize <= 0m))
        {
            throw new InvalidDataException($"""Contract '{Symbol}' tickRules entries must include fromPrice and tickSize; tick sizes must be positive.""");
        }

        // The pattern `is < 0L` is false for null, so a missing open interest passes and only a
        // negative value throws. Volume below is checked the same way.
        if (OpenInterest is < 0L)
        {
            throw new InvalidDataException($"contract '{Symbol}' openInterest must be non-negative when present.");
        }

        if (Volume is < 0L)
        {
            throw new InvalidDataException($"contract '{Symbol}' volume must be non-negative when present.");
        }

        // Only checked values reach here. Tick rules are rebuilt as FuturesTickRule values in a
        // new list, and a null list stays null.
        return new FuturesContractSpec
        {
            ProviderId = ProviderId,
            Symbol = Symbol,
            Exchange = Exchange,
            Root = Root,
            ContractMonth = ContractMonth,
            ExpirationDate = ExpirationDate,
            FirstTradingDate = FirstTradingDate,
            PointValue = PointValue,
            TickSize = TickSize,
            PriceDigits = PriceDigits,
            Currency = Currency,
            Description = Description,
            SettlementMethod = SettlementMethod,
            InstrumentType = InstrumentType,
            TickRules = TickRules?.Select(static e => new FuturesTickRule(e.FromPrice, e.TickSize)).ToList(),
            OpenInterest = OpenInterest,
            Volume = Volume
        };
    }
}
