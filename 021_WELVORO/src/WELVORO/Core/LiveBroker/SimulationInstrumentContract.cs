/*
 * Validates and canonicalizes a simulated instrument definition. Normalize trims and upper-cases
 * the identifiers and requires both contracts, validating each through EnsureValid. It then
 * derives the price digit count from the price increment rules and checks pip position, synthetic
 * base price, spread, volatility and class against it. It returns a copy carrying the cleaned
 * values. Field and contract problems raise InvalidDataException prefixed with the instrument
 * context, while identifier problems raise ArgumentException naming the field.
 */
using System;
using System.IO;
using System.Linq;
using WELVORO.Core.Models;

namespace WELVORO.Core.LiveBroker
{
    /// <summary>
    /// Defines a simulated tradable instrument together with its quantity, price and synthetic pricing settings.
    /// </summary>
    public sealed record SimulationInstrumentContract
    {
        public required string InstrumentId { get; init; }
        public required string SymbolName { get; init; }
        public required string ProfitCurrency { get; init; }
        public required LiveBrokerQuantityContract QuantityContract { get; init; }
        public required LiveBrokerPriceContract PriceContract { get; init; }
        public required int PipPosition { get; init; }
        public required decimal SyntheticBasePrice { get; init; }
        public required decimal SyntheticSpread { get; init; }
        public required decimal SyntheticVolatilityFactor { get; init; }
        public required decimal SyntheticDriftPerDay { get; init; }
        public required SimulationInstrumentClass InstrumentClass { get; init; }
        public bool IsCurrencyConversionOnly { get; init; }

        /// <summary>
        /// Normalizes identifiers and enforces numeric and currency invariants.
        /// </summary>
        public SimulationInstrumentContract Normalize()
        {
            var instrumentId = NormalizeIdentifier(InstrumentId, nameof(InstrumentId));
            var symbolName = NormalizeIdentifier(SymbolName, nameof(SymbolName)).ToUpperInvariant();
            // Crypto instruments may use a profit currency containing digits, as short as two
            // characters, while every other class requires three to twelve letters.
            var profitCurrency = NormalizeIdentifier(
                ProfitCurrency,
                nameof(ProfitCurrency),
                InstrumentClass == SimulationInstrumentClass.Crypto);
            // Built from the already normalized identifiers, so every later error message shows
            // the canonical form.
            var context = $"Instrument {instrumentId} ({symbolName}):";
            var quantityContract = (QuantityContract
                ?? throw new InvalidDataException($"{context} {nameof(QuantityContract)} is required."))
                .EnsureValid(context);
            var priceContract = (PriceContract
                ?? throw new InvalidDataException($"{context} {nameof(PriceContract)} is required."))
                .EnsureValid(context);

            // The largest scale among the increment rules, so rules of 0.01 and 0.001 give 3.
            var priceDigits = GetPriceDigits(priceContract);
            if (priceDigits > 15)
            {
                throw new InvalidDataException(
                    $"{context} price digits {priceDigits} cannot exceed 15 because MT5 limits the digits argument to 15.");
            }

            // Pip position cannot exceed the digit count: with 5 digits, 4 passes and 6 is
            // rejected.
            if (PipPosition < 0 || PipPosition > priceDigits)
            {
                throw new InvalidDataException(
                    $"{context} {nameof(PipPosition)} {PipPosition} must be between 0 and the price digits {priceDigits}.");
            }

            if (SyntheticBasePrice <= 0m || !priceContract.IsAligned(SyntheticBasePrice))
            {
                throw new InvalidDataException(
                    $"{context} {nameof(SyntheticBasePrice)} must be greater than zero and align with the instrument price increment.");
            }

            // Spread alignment is checked by remainder against MinimumIncrement: 0.00015 with
            // increment 0.00001 leaves 0 and passes, 0.000015 does not.
            if (SyntheticSpread <= 0m || SyntheticSpread % priceContract.MinimumIncrement != 0m)
            {
                throw new InvalidDataException(
                    $"{context} {nameof(SyntheticSpread)} must be greater than zero and align with the instrument minimum increment.");
            }

            if (SyntheticVolatilityFactor <= 0m)
            {
                throw new InvalidDataException($"{context} {nameof(SyntheticVolatilityFactor)} must be greater than zero.");
            }

            if (!Enum.IsDefined(InstrumentClass))
            {
                throw new InvalidDataException($"{context} {nameof(InstrumentClass)} is invalid.");
            }

            // The with expression creates a new record, so the instance Normalize was called on
            // keeps its raw values and unlisted properties are copied unchanged.
            return this with
            {
                InstrumentId = instrumentId,
                SymbolName = symbolName,
                ProfitCurrency = profitCurrency,
                QuantityContract = quantityContract,
                PriceContract = priceContract,
            };
        }

        public static int GetPriceDigits(LiveBrokerPriceContract priceContract)
        {
            ArgumentNullException.ThrowIfNull(priceContract);

            var priceDigits = 0;
            // With no increment rules the loop is skipped and the result is 0.
            foreach (var rule in priceContract.IncrementRules)
            {
                var increment = decimal.GetBits(rule.Increment);
                // Element 3 of decimal.GetBits holds the scale in bits 16 to 23, so 0.001m yields
                // 3. The scale keeps trailing zeros, so 0.010m also yields 3, not 2.
                priceDigits = Math.Max(priceDigits, (increment[3] >> 16) & 0x7F);
            }

            return priceDigits;
        }

        internal static string NormalizeIdentifier(string value, string fieldName, bool allowAlphanumeric = false)
        {
            // With two arguments, overload resolution prefers the private two-parameter overload
            // over this one's optional parameter, so this call trims rather than recursing.
            var normalized = NormalizeIdentifier(value, fieldName).ToUpperInvariant();

            if (!allowAlphanumeric)
            {
                var letterLength = normalized.Length;
                var invalidLetterLength = letterLength < 3 || letterLength > 12;
                // After upper-casing, only A to Z pass, so "usd" becomes "USD" while digits or
                // accented letters are rejected.
                if (invalidLetterLength || normalized.Any(static ch => ch is < 'A' or > 'Z'))
                {
                    throw new ArgumentException(
                        "Value must contain 3 to 12 ASCII letters.",
                        fieldName);
                }

                return normalized;
            }

            var length = normalized.Length;
            var invalidLength = length < 2 || length > 12;
            // Input is already upper-case here, so "usdt" returns as "USDT" and a two-character
            // value such as "X1" is accepted.
            if (invalidLength || normalized.Any(static ch => !char.IsAsciiLetterOrDigit(ch)))
            {
                throw new ArgumentException(
                    "Value must contain 2 to 12 ASCII letters and digits.",
                    fieldName);
            }

            return normalized;
        }

        private static string NormalizeIdentifier(string value, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException(
                    "Value cannot be null, empty, or whitespace.",
                    fieldName);
            }

            // Trimming happens only after the blank check, so " eur " reaches the caller as "eur"
            // and is upper-cased there.
            return value.Trim();
        }
    }
}
