/*
 * Rejects genetic-algorithm optimization requests whose population size is larger than the native
 * license entitlement allows. The check runs only when protection is required, an effective limit
 * resolves and the request uses the genetic strategy. An oversized request is recorded as a denial
 * and then fails with the exception that Denied builds.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.Services;
using WELVORO.Licensing.Client;
using Microsoft.Extensions.Logging;
using NativeLicenseStatusResponse = WELVORO.Execution.NativeLicenseStatusResponse;

namespace WELVORO.Api.Services;

public sealed partial class NativeWorkloadProtectionService : IPortfolioOptimizationNativeWorkloadProtection
{
    private readonly LicensingConfiguration _licensingConfiguration;
    private readonly ILogger<NativeWorkloadProtectionService> _logger;
    private readonly NativeLicenseService _nativeLicenseService;

    private void EnforceGeneticPopulationLimit(NativeLicenseStatusResponse entitlement, OptimizationRequest request, string reason)
    {
        if (!RequiresProtection)
        {
            return;
        }

        int? maxPopulationSize = ResolveEffectiveLimit(entitlement, GeneticPopulationLimit);
        // With no limit or a non-genetic strategy there is nothing to check, so GeneticConfig is
        // required only past this point.
        if (!maxPopulationSize.HasValue || request.Strategy != OptimizationStrategy.GeneticAlgorithm)
        {
            return;
        }

        int populationSize = (request.GeneticConfig ?? throw new InvalidDataException("Genetic algorithm optimization requires GeneticConfig")).PopulationSize;
        // A population equal to the limit passes: a limit of 100 allows 100 and denies 101.
        if (populationSize > maxPopulationSize.Value)
        {
            // The denial is recorded before the throw, under the ProtectedNativeWorkload feature
            // name, along with the caller's reason.
            RecordDenial(reason, RequiredActiveLicenseFeature.ProtectedNativeWorkload.ToString(), entitlement);
            throw Denied(
                entitlement,
                RequiredActiveLicenseFeature.ProtectedNativeWorkload.ToString(),
                $"Native plan allows at most {maxPopulationSize.Value} genetic population members; active configuration uses {populationSize}.");
        }
    }
}
