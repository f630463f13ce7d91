/*
 * Both methods first run the matching normalizer, then collect error messages into a list and
 * throw one InvalidOperationException joining them with newlines, so callers see every problem
 * together. Optimization requests get extra checks: settings from the genetic config are rejected
 * for other strategies, drawdown limits must be positive, and the genetic config's own
 * ArgumentException becomes a collected message.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;

namespace Validation;

/// <summary>
/// Validates optimization and walk-forward requests after normalization.
/// </summary>
internal static class RequestValidator
{
    public static void ValidateOptimizationRequest(OptimizationRequest request) {
        // The normalizer runs before the checks below, so they see the normalized request.
        OptimizationRequestNormalizer.ValidateAndNormalize(request);

        var errors = new List<string>();

        foreach (var parameter in request.Parameters) {
            var error = parameter.Validate();
            if (error is not null)
                errors.Add(error);
        }

        // If GeneticConfig is null, both values are null and the two strategy checks below add
        // nothing.
        var criteria = request.GeneticConfig?.SuccessCriteria;
        var minTradesPerWeek = request.GeneticConfig?.MinTradesPerWeek;

        if (request.Strategy != OptimizationStrategy.GeneticAlgorithm &&
            criteria is not null &&
            criteria.Count > 0)
            errors.Add(Localization.Messages.DQt());

        if (request.Strategy != OptimizationStrategy.GeneticAlgorithm &&
            minTradesPerWeek.HasValue)
            errors.Add(Localization.Messages.DQU());

        // The `is <= 0` pattern never matches null, so an unset limit passes, while 0 or -5 fails.
        if (request.MaxDrawdownStopPct is <= 0)
            errors.Add(Localization.Messages.DQu());

        if (request.MaxDrawdownFromStartPct is <= 0)
            errors.Add(Localization.Messages.DQV());

        if (request.Strategy == OptimizationStrategy.GeneticAlgorithm) {
            try {
                GeneticOptimizationEngine.ValidateConfig(request.GeneticConfig);
            }
            catch (ArgumentException exn) {
                errors.Add(exn.Message);
            }
        }

        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
    }

    public static void ValidateWalkForwardRequest(WalkForwardRequest request) {
        WalkForwardRequestNormalizer.ValidateAndNormalize(request);

        // Unlike the other path, a null or empty parameter list throws at once instead of being
        // collected.
        if (request.Parameters is null || request.Parameters.Count == 0)
            throw new InvalidOperationException(Localization.Messages.DQv());

        var errors = new List<string>();
        foreach (var parameter in request.Parameters) {
            var error = parameter.Validate();
            if (error is not null)
                errors.Add(error);
        }

        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
    }
}
