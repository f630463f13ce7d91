/*
 * Compares a stored factor-risk portfolio snapshot against benchmark holdings and validates
 * operator-supplied custom benchmarks. Score maps each portfolio symbol to its benchmark weight,
 * rejects the benchmark if any symbol is absent, and passes one row per symbol to Build, which
 * assembles the response and derives benchmark factor exposures. CustomHoldings turns a request
 * into a holdings record after checking its name, date, weights, identifiers and uniqueness.
 * IsValidCusip and ExtractCusip check identifiers with check-digit arithmetic, and CustomHoldings
 * relies on IsValidCusip for optional identifiers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Api.Models;
using WELVORO.Core.Risk;

namespace WELVORO.Api.Services;

public sealed partial class FactorRiskBenchmarkService(
    FactorRiskSnapshotStore snapshots,
    IFactorRiskBenchmarkHoldingsProvider provider)
{
    private readonly FactorRiskSnapshotStore snapshots = snapshots;
    private readonly IFactorRiskBenchmarkHoldingsProvider provider = provider;

    private static FactorRiskBenchmarkResponse Score(
        string snapshotId,
        FactorRiskStoredSnapshot snapshot,
        FactorRiskBenchmarkHoldings benchmark)
    {
        // Keys compare ordinally, so symbols differing only in case are distinct, and a benchmark
        // with a repeated symbol makes ToDictionary throw before any scoring.
        var benchmarkBySymbol = benchmark.Holdings.ToDictionary(
            entry => entry.Symbol,
            entry => entry.Weight,
            StringComparer.Ordinal);

        var portfolioSymbols = snapshot.Analysis.Assets.Select(entry => entry.Symbol).ToArray();
        var missingSymbols = portfolioSymbols.Except(
                benchmarkBySymbol.Keys,
                StringComparer.Ordinal)
            .ToArray();
        // Any portfolio symbol absent from the benchmark aborts scoring, and the message lists at
        // most 12 of them.
        if (missingSymbols.Length > 0)
        {
            throw new ArgumentException(
                $"The selected benchmark is missing {missingSymbols.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)} portfolio constituent(s): {string.Join(',', missingSymbols.Take(12))}.");
        }

        // The indexer cannot miss here because every missing symbol was rejected above, so every
        // row has a benchmark weight and is marked eligible.
        var rows = portfolioSymbols.Select(symbol =>
        {
            var benchmarkWeight = benchmarkBySymbol[symbol];
            return new FactorRiskBenchmarkRow
            {
                Symbol = symbol,
                PortfolioWeight = snapshot.Analysis.PortfolioWeights[symbol],
                BenchmarkWeight = benchmarkWeight,
                ActiveWeight = snapshot.Analysis.ActiveWeights[symbol],
                Eligible = true
            };
        }).ToArray();
        // Passing includeExcludedRows as true keeps every row in the response, including any row
        // whose portfolio or active weight has no value.
        var response = Build(snapshotId, snapshot, benchmark, rows, includeExcludedRows: true);
        // The with expression copies the built response and replaces its diagnostics with the
        // single basis entry.
        return response with { Diagnostics = new[] { NoConstituentDropsBasis } };
    }

    private static FactorRiskBenchmarkHoldings CustomHoldings(
        FactorRiskBenchmarkRequest request)
    {
        // A null name is allowed and later becomes the default name, while a present name must be
        // at most 120 characters with no control characters.
        var customName = request.CustomName;
        if (customName is not null &&
            (customName.Length > 120 || customName.Any(char.IsControl)))
        {
            throw new ArgumentException("custom benchmark name is invalid");
        }
        // The as-of date is required, must fall in 1990 or later, and must not be after today's
        // UTC date.
        if (!request.CustomAsOf.HasValue ||
            request.CustomAsOf.Value.Year < 1990 ||
            request.CustomAsOf.Value > DateOnly.FromDateTime(DateTime.UtcNow))
        {
            throw new ArgumentException("custom benchmark as-of date is required and must not be in the future");
        }
        if (request.CustomHoldings is null or { Count: < 1 or > 2_000 } ||
            request.CustomHoldings.Any(row => row is null))
        {
            throw new ArgumentException("custom benchmark must contain 1 to 2,000 holdings");
        }

        // One non-blank AssetId switches the whole request into raw asset mode, so every row must
        // then supply an AssetId and no Symbol or Identifier.
        var hasCustomRows = request.CustomHoldings.Any(row => !string.IsNullOrWhiteSpace(row.AssetId));
        // In symbol mode the currency must equal "USD" exactly, with an ordinal, case-sensitive
        // comparison.
        if (!hasCustomRows && request.CustomCurrency != "USD")
        {
            throw new ArgumentException("custom benchmark currency must equal USD");
        }

        var holdings = request.CustomHoldings.Select(row =>
        {
            // Each weight must be a finite fraction from 0 to 1, and zero weights are accepted
            // individually.
            if (!double.IsFinite(row.Weight) ||
                row.Weight < 0 ||
                row.Weight > 1d)
            {
                throw new ArgumentException("custom benchmark weight is invalid");
            }

            if (hasCustomRows)
            {
                if (string.IsNullOrWhiteSpace(row.AssetId) ||
                    row.AssetId.Length > 512 ||
                    row.AssetId.Any(char.IsControl) ||
                    !string.IsNullOrEmpty(row.Symbol) ||
                    !string.IsNullOrEmpty(row.Identifier))
                {
                    throw new ArgumentException("custom benchmark assetId is invalid");
                }

                // The AssetId is used untrimmed as both symbol and name.
                return new FactorRiskBenchmarkHolding
                {
                    Symbol = row.AssetId,
                    Name = row.AssetId,
                    Weight = row.Weight,
                    Eligible = true
                };
            }

            // Symbols are trimmed and upper-cased before validation, and the optional identifier
            // must then pass the CUSIP check.
            var symbol = row.Symbol?.Trim().ToUpperInvariant() ?? string.Empty;
            var identifier = string.IsNullOrWhiteSpace(row.Identifier)
                ? null
                : row.Identifier.Trim().ToUpperInvariant();
            if (!IsValidSymbol(symbol) ||
                (identifier is not null && !IsValidCusip(identifier)))
            {
                throw new ArgumentException("custom benchmark security identifier is invalid");
            }

            return new FactorRiskBenchmarkHolding
            {
                Symbol = symbol,
                Identifier = identifier,
                Name = symbol,
                Weight = row.Weight,
                Eligible = true
            };
        }).ToArray();
        // Symbol uniqueness is ordinal, which after upper-casing catches case variants in symbol
        // mode.
        if (holdings.Select(entry => entry.Symbol).Distinct(StringComparer.Ordinal).Count() != holdings.Length)
        {
            throw new ArgumentException("custom benchmark symbols must be unique");
        }
        if (holdings.Where(entry => entry.Identifier is not null)
            .GroupBy(entry => entry.Identifier!)
            .Any(group => group.Count() > 1))
        {
            throw new ArgumentException("custom benchmark symbols must be unique");
        }

        // Weights are summed and not rescaled; for example 0.5, 0.5 and 0.5 give 1.5, which
        // passes, while all-zero weights fail the positive-sum check.
        var totalWeight = holdings.Sum(entry => entry.Weight);
        if (totalWeight <= 0)
        {
            throw new ArgumentException("long-only custom benchmark weights must sum to a positive value");
        }
        // The bound allows a tiny tolerance above 2, so sums that only rounding pushes past 200
        // percent still pass.
        if (!(totalWeight <= 2.000000000001))
        {
            throw new ArgumentException("custom benchmark weights must not sum to more than 200 percent");
        }

        return new FactorRiskBenchmarkHoldings
        {
            BenchmarkId = FactorRiskBenchmarkCatalog.CustomBenchmarkId,
            Name = string.IsNullOrWhiteSpace(request.CustomName)
                ? "Custom benchmark"
                : request.CustomName.Trim(),
            AsOf = request.CustomAsOf,
            Holdings = holdings,
            ReportedTotalWeight = totalWeight,
            RetrievedAtUtc = DateTimeOffset.UtcNow,
            SourceHash = Hash(JsonSerializer.Serialize(new
            {
                request.CustomAsOf,
                hasCustomRows,
                holdings
            })),
            RightsBasis = "operator_supplied_no_index_license",
            MetadataBasis = hasCustomRows
                ? "operator_supplied_raw_asset_weights"
                : "operator_supplied_normalized_long_only_benchmark_to_100_percent"
        };
    }

    /// <summary>
    /// Accepts only text starting with "CUSIP" followed by exactly 12 letters or digits ending in a
    /// digit.
    /// </summary>
    internal static string? ExtractCusip(string value)
    {
        if (!value.StartsWith("CUSIP", StringComparison.Ordinal))
        {
            return null;
        }

        var isin = value.Substring(5);
        if (isin.Length != 12 ||
            !isin.All(char.IsAsciiLetterOrDigit) ||
            !char.IsAsciiDigit(isin[isin.Length - 1]))
        {
            return null;
        }

        // Letters expand to two-digit numbers from A as 10 upward, so "US" becomes "3028" and the
        // digit string grows before the check.
        var digits = string.Concat(isin.Select(character => char.IsAsciiDigit(character)
            ? character.ToString()
            : (character - 'A' + 10).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        var sum = 0;
        // Counting positions from the right end, every second digit is doubled and its digits
        // added, so 7 becomes 14 and contributes 1+4=5; the total must be a multiple of 10.
        for (var index = digits.Length - 1; index >= 0; index--)
        {
            var digit = digits[index] - '0';
            if ((digits.Length - 1 - index) % 2 == 1)
            {
                digit *= 2;
            }
            sum += digit / 10 + digit % 10;
        }
        if (sum % 10 != 0)
        {
            return null;
        }

        // The candidate is the nine characters after the first two, dropping the final check
        // digit, and it is returned only if it passes its own check.
        var candidate = isin.Substring(2, 9);
        return IsValidCusip(candidate) ? candidate : null;
    }

    internal static bool IsValidCusip(string value)
    {
        if (value.Length != 9 ||
            !value.All(char.IsAsciiLetterOrDigit) ||
            !char.IsAsciiDigit(value[value.Length - 1]))
        {
            return false;
        }
        var sum = 0;
        // The first eight characters carry letter values from A as 10, with odd positions doubled
        // and digit sums added; for "123456782" the sum is 38, so the expected check digit is
        // (10-8)%10=2, matching the last character.
        for (var index = 0; index < 8; index++)
        {
            var code = char.IsAsciiDigit(value[index])
                ? value[index] - '0'
                : value[index] - 'A' + 10;
            if (index % 2 == 1)
            {
                code *= 2;
            }
            sum += code / 10 + code % 10;
        }
        var expected = (10 - sum % 10) % 10;
        return expected == value[8] - '0';
    }

    private static FactorRiskBenchmarkResponse Build(
        string snapshotId,
        FactorRiskStoredSnapshot snapshot,
        FactorRiskBenchmarkHoldings benchmark,
        IReadOnlyList<FactorRiskBenchmarkRow> rows,
        bool includeExcludedRows = false)
    {
        // A row counts as matched only when portfolio, benchmark and active weights all have
        // values.
        var matchedRows = rows.Where(row => row.PortfolioWeight.HasValue &&
                row.BenchmarkWeight.HasValue &&
                row.ActiveWeight.HasValue)
            .ToArray();
        // Without includeExcludedRows the response lists only matched rows, though EligibleCount
        // still counts across all rows.
        var responseRows = includeExcludedRows ? rows : matchedRows;
        return new FactorRiskBenchmarkResponse
        {
            BenchmarkId = benchmark.BenchmarkId,
            BenchmarkName = benchmark.Name,
            PortfolioSnapshotId = snapshotId,
            PortfolioAsOf = snapshot.Analysis.AsOf,
            BenchmarkAsOf = benchmark.AsOf,
            FiledOn = benchmark.FiledOn,
            AcceptedAtUtc = benchmark.AcceptedAtUtc,
            ReportedBenchmarkTotalWeight = benchmark.ReportedTotalWeight,
            FactorExposureScope = includeExcludedRows
                ? "matched_plus_missing_benchmark_rows"
                : "intersection",
            MatchedBenchmarkWeight = matchedRows.Sum(row => row.BenchmarkWeight!.Value),
            MatchedCount = matchedRows.Length,
            EligibleCount = rows.Count(row => row.Eligible && row.BenchmarkWeight.HasValue),
            BenchmarkHoldingCount = benchmark.Holdings.Count,
            Rows = responseRows,
            SourceUrl = benchmark.SourceUrl,
            SourceHash = benchmark.SourceHash,
            RetrievedAtUtc = benchmark.RetrievedAtUtc,
            RightsBasis = benchmark.RightsBasis,
            MetadataBasis = benchmark.MetadataBasis,
            Factors = snapshot.Analysis.Factors.Select(factor => new FactorRiskBenchmarkFactor
            {
                Name = factor.Name,
                Kind = factor.Kind,
                PortfolioExposure = factor.Exposure,
                BenchmarkExposure = factor.Exposure - factor.ActiveExposure,
                ActiveExposure = factor.ActiveExposure,
                CovarianceVariance = factor.CovarianceVariance,
                CovarianceMarginalRisk = factor.CovarianceMarginalRisk,
                CovarianceRisk = factor.CovarianceRisk,
                CovarianceSignedRisk = factor.CovarianceSignedRisk
            }).ToArray()
        };
    }
}
