/*
 * Checks that a cTrader comparison run matches what was asked for, and resolves and vets the files
 * and tools it depends on. ValidateComparisonResult holds three views against each other: the
 * request rebuilt from the caller's candidate, the normalized request stored in the run manifest,
 * and the report response itself. Any disagreement throws InvalidDataException.
 * ResolveCandidateSources keeps report, manifest and algo paths inside their approved roots and
 * attaches a producer identity built from the transport settings. The native CLI and Docker rules
 * are checked in ValidateTransportSettings and again in BuildProducerIdentity, and
 * ValidateProducerIdentity rechecks the identity a manifest records.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WELVORO.Api.Models;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

public sealed partial class CTraderComparisonService : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Two passes form a chain: the first compares the manifest's request with the candidate
    /// request, the second compares the report response with the manifest's request. A report
    /// therefore passes only if it agrees with the candidate through the manifest.
    /// </summary>
    private static void ValidateComparisonResult(CTraderComparisonRequest request, CTraderComparisonCandidate candidate, BacktestResultResponse ctraderResponse)
    {
        var expected = ctraderResponse.RunManifest
            ?? throw new InvalidDataException("Generated cTrader manifest is missing or invalid.");
        var requested = BacktestRequestNormalizer.ValidateAndNormalize(expected.Request);
        var candidateRequest = CreateRequest(request, candidate);
        // A null parameter set is hashed as an empty dictionary, so null and empty parameters
        // compare equal on both sides.
        var candidateParametersHash = ComputeParametersHash(candidateRequest.Parameters ?? new Dictionary<string, object>());
        var requestedParametersHash = ComputeParametersHash(requested.Parameters ?? new Dictionary<string, object>());
        // SingleOrDefault gives null when no effective account carries the default id, and the
        // check below rejects that case. It throws if more than one account has that id.
        var effectiveAccount = expected.EffectiveExecutionAccounts.SingleOrDefault(item => item.Id == CTraderComparisonDefaults.ExecutionAccountId);

        // All string checks are ordinal and exact. The swap setting is compared with the caller's
        // original request, not the rebuilt candidate request. The manifest must also record
        // per-instrument dispatch.
        if (!string.Equals(requested.Algorithm, candidateRequest.Algorithm, StringComparison.Ordinal)
            || !BacktestRequestNormalizer.AreMarginSchedulesEqual(requested.Instruments, candidateRequest.Instruments)
            || !string.Equals(requested.PrimaryInstrumentId, candidateRequest.PrimaryInstrumentId, StringComparison.Ordinal)
            || !requested.ExecutionAccounts.SequenceEqual(candidateRequest.ExecutionAccounts)
            || !string.Equals(requested.PortfolioReportingCurrency, candidateRequest.PortfolioReportingCurrency, StringComparison.Ordinal)
            || requested.StartDate != candidateRequest.StartDate
            || requested.EndDate != candidateRequest.EndDate
            || requested.MaxDrawdownStopPct != candidateRequest.MaxDrawdownStopPct
            || requested.MaxDrawdownFromStartPct != candidateRequest.MaxDrawdownFromStartPct
            || !string.Equals(expected.EffectiveAlgorithmDispatchMode, AlgorithmDispatchMode.PerInstrument.ToString(), StringComparison.Ordinal)
            || effectiveAccount == null
            || effectiveAccount.EnableSwaps != request.EnableSwaps
            || !string.Equals(requestedParametersHash, candidateParametersHash, StringComparison.Ordinal))
        {
            throw new InvalidDataException("cTrader comparison request/report/manifest identity mismatch.");
        }

        // Single() throws InvalidOperationException, not InvalidDataException, unless the manifest
        // request holds exactly one execution account. The Count check runs before the [0] index,
        // so indexing is reached only when there is exactly one result.
        if (!string.Equals(ctraderResponse.Algorithm, requested.Algorithm, StringComparison.Ordinal)
            || !BacktestRequestNormalizer.AreMarginSchedulesEqual(ctraderResponse.Instruments, requested.Instruments)
            || !string.Equals(ctraderResponse.PrimaryInstrumentId, requested.PrimaryInstrumentId, StringComparison.Ordinal)
            || !ctraderResponse.ExecutionAccounts.SequenceEqual(requested.ExecutionAccounts)
            || !string.Equals(ctraderResponse.PortfolioReportingCurrency, requested.PortfolioReportingCurrency, StringComparison.Ordinal)
            || ctraderResponse.BacktestStartDate != requested.StartDate
            || ctraderResponse.BacktestEndDate != requested.EndDate
            || ctraderResponse.StartingEquity != requested.ExecutionAccounts.Single().StartingCash
            || ctraderResponse.ExecutionAccountResults.Count != 1
            || !string.Equals(ctraderResponse.ExecutionAccountResults[0].Id, CTraderComparisonDefaults.ExecutionAccountId, StringComparison.Ordinal)
            || ctraderResponse.ExecutionAccountResults[0].StartingCash != ctraderResponse.StartingEquity)
        {
            throw new InvalidDataException("cTrader comparison request/report/manifest identity mismatch.");
        }
    }

    /// <summary>
    /// Returns null when the candidate names no report path. The reports root is required before
    /// any path is resolved, and the algo settings are checked only after both report paths have
    /// resolved.
    /// </summary>
    private CTraderReportSources ResolveCandidateSources(
        CTraderComparisonRequest request,
        CTraderComparisonCandidate candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate.CTraderReportPath))
            return null;
        if (string.IsNullOrWhiteSpace(request.CTraderReportsRoot))
            throw new InvalidOperationException("A cTrader reports root is required to compare a cTrader report.");
        var reportsRoot = Path.GetFullPath(request.CTraderReportsRoot);
        var reportPath = ResolvePathWithinRoot(
            candidate.CTraderReportPath,
            reportsRoot,
            "cTrader report");
        // The default manifest path is the resolved full report path plus the shared suffix. That
        // default is also confined to the reports root and must exist as a file.
        var reportManifestPath = ResolvePathWithinRoot(
            string.IsNullOrWhiteSpace(candidate.CTraderReportManifestPath)
                ? reportPath + PortfolioCTraderOptimizationService.ReportManifestSuffix
                : candidate.CTraderReportManifestPath,
            reportsRoot,
            "cTrader report manifest");
        if (string.IsNullOrWhiteSpace(request.CTraderAlgosRoot)
            || string.IsNullOrWhiteSpace(candidate.CTraderAlgoPath))
        {
            throw new InvalidOperationException("A cTrader algo and algos root are required to compare a cTrader report.");
        }
        var algoPath = ResolvePathWithinRoot(
            candidate.CTraderAlgoPath,
            Path.GetFullPath(request.CTraderAlgosRoot),
            "cTrader algo");
        // For native CLI transport, building the identity hashes the executable, so resolving
        // sources reads that file.
        var producer = BuildProducerIdentity(request);
        return new CTraderReportSources(reportPath, reportManifestPath, algoPath, producer);
    }

    /// <summary>
    /// Rejects mixed settings. Native CLI needs an executable path and no image. Docker needs an
    /// image that passes the safety check after trimming and must have no executable path. Any
    /// other transport value throws ArgumentOutOfRangeException.
    /// </summary>
    private static void ValidateTransportSettings(CTraderComparisonRequest request)
    {
        if (request.CTraderTransport == CTraderBacktestTransport.NativeCli)
        {
            if (string.IsNullOrWhiteSpace(request.CTraderCliExecutablePath))
                throw new ArgumentException("A cTrader executable path is required for native CLI transport.");
            if (!string.IsNullOrWhiteSpace(request.CTraderDockerImage))
                throw new ArgumentException("Docker image must not be provided with native CLI transport.");
            return;
        }
        if (request.CTraderTransport != CTraderBacktestTransport.Docker)
            throw new ArgumentOutOfRangeException(nameof(request), "Unsupported cTrader backtest transport.");
        if (!string.IsNullOrWhiteSpace(request.CTraderCliExecutablePath))
            throw new ArgumentException("Executable path must not be provided with Docker transport.");
        if (string.IsNullOrWhiteSpace(request.CTraderDockerImage)
            || !PortfolioCTraderOptimizationService.IsSafeDockerImageReference(request.CTraderDockerImage.Trim()))
        {
            throw new ArgumentException("A safe local or digest-pinned cTrader Docker image reference is required.");
        }
    }

    /// <summary>
    /// Repeats the transport rules so the identity is never built from inconsistent settings, even
    /// if ValidateTransportSettings was not called first. CliVersion is always left null here. If
    /// ValidateProducerIdentity is called with requireCliVersion true, it rejects a native identity
    /// until a version is filled in.
    /// </summary>
    private static CTraderBacktestProducerIdentity BuildProducerIdentity(CTraderComparisonRequest request)
    {
        if (request.CTraderTransport == CTraderBacktestTransport.NativeCli)
        {
            if (!string.IsNullOrWhiteSpace(request.CTraderDockerImage))
                throw new ArgumentException("Docker image must not be provided with native CLI transport.");
            // A null result from NormalizeRequired becomes an ArgumentException here.
            var executablePath = NormalizeRequired(request.CTraderCliExecutablePath)
                ?? throw new ArgumentException("Executable path is required.");
            return new CTraderBacktestProducerIdentity
            {
                Transport = CTraderBacktestTransport.NativeCli,
                Reference = executablePath,
                CliSha256 = ComputeFileSha256(executablePath),
                CliVersion = null
            };
        }

        if (request.CTraderTransport != CTraderBacktestTransport.Docker)
            throw new ArgumentOutOfRangeException(nameof(request), "Unsupported cTrader backtest transport.");
        if (!string.IsNullOrWhiteSpace(request.CTraderCliExecutablePath))
            throw new ArgumentException("Executable path must not be provided with Docker transport.");
        // The trimmed image is both checked and stored as the Reference. ValidateProducerIdentity
        // later checks the stored Reference without trimming.
        var imageReference = request.CTraderDockerImage?.Trim();
        if (string.IsNullOrWhiteSpace(imageReference)
            || !PortfolioCTraderOptimizationService.IsSafeDockerImageReference(imageReference))
        {
            throw new ArgumentException("A safe local or digest-pinned cTrader Docker image reference is required.");
        }
        return new CTraderBacktestProducerIdentity
        {
            Transport = CTraderBacktestTransport.Docker,
            Reference = imageReference,
            CliSha256 = null,
            CliVersion = null
        };
    }

    /// <summary>
    /// For native CLI, the SHA-256 must be valid. The version is checked only when
    /// requireCliVersion is true: it must be non-blank, at most 256 characters, and contain no line
    /// breaks. Any transport that is not native falls into the Docker branch. That branch rejects
    /// non-Docker values, an unsafe reference, or any CLI field that is set.
    /// </summary>
    private static void ValidateProducerIdentity(CTraderBacktestProducerIdentity producer, bool requireCliVersion)
    {
        if (producer is null || string.IsNullOrWhiteSpace(producer.Reference))
            throw new InvalidDataException("Generated cTrader manifest is missing producer identity.");
        if (producer.Transport == CTraderBacktestTransport.NativeCli)
        {
            if (!IsValidSha256(producer.CliSha256))
                throw new InvalidDataException("cTrader manifest producer identity mismatch.");
            if (!requireCliVersion)
                return;
            if (string.IsNullOrWhiteSpace(producer.CliVersion)
                || producer.CliVersion.Length > 256
                || producer.CliVersion.Contains('\n')
                || producer.CliVersion.Contains('\r'))
            {
                throw new InvalidDataException("cTrader manifest producer identity mismatch.");
            }
            return;
        }
        if (producer.Transport != CTraderBacktestTransport.Docker
            || !PortfolioCTraderOptimizationService.IsSafeDockerImageReference(producer.Reference)
            || producer.CliSha256 != null
            || producer.CliVersion != null)
        {
            throw new InvalidDataException("cTrader manifest producer identity mismatch.");
        }
    }

    /// <summary>
    /// Keys are sorted ordinally, so insertion order does not change the hash. Each entry is
    /// length-prefixed, so a name or value containing '=' or a newline cannot imitate another
    /// entry. For example, name "a" with fingerprint "x" contributes "1:a=1:x\n". The result is 64
    /// lowercase hex characters.
    /// </summary>
    private static string ComputeParametersHash(IReadOnlyDictionary<string, object> parameters)
    {
        var builder = new StringBuilder();
        foreach (var (name, value) in parameters.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            var canonicalValue = Fingerprint(value);
            builder.Append(name.Length).Append(':').Append(name)
                .Append('=').Append(canonicalValue.Length).Append(':')
                .Append(canonicalValue).Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// A relative path is made absolute against the process working directory, not against the
    /// root.
    /// </summary>
    private static string ResolvePathWithinRoot(string path, string root, string description)
    {
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException("The approved root does not exist: " + root + ".");
        var normalizedPath = Path.GetFullPath(path);
        var relativePath = Path.GetRelativePath(root, normalizedPath);
        // GetRelativePath yields ".." or a "../" prefix when the path lies above the root. For
        // example, root /data/reports with path /data/other/r.html gives "../other/r.html" and is
        // rejected. A rooted result means no relative path exists, such as a path on another
        // drive.
        if (relativePath == ".."
            || relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || Path.IsPathRooted(relativePath))
        {
            throw new InvalidOperationException("The " + description + " is outside the approved root.");
        }
        // Containment is checked before existence, so a path outside the root fails with the same
        // message whether or not the file exists.
        if (!File.Exists(normalizedPath))
            throw new FileNotFoundException("The " + description + " was not found inside the approved root.", normalizedPath);
        return normalizedPath;
    }
}
