using WELVORO.Api.Serialization;
using WELVORO.Optimization.Portfolio;

namespace WELVORO.Api.Services;

/// <summary>A reader over a job's stored candidates, one JSON line each, in the order they were stored.</summary>
public sealed class PortfolioCandidateSummaryReader : IDisposable
{
    private readonly TextReader _lines;

    public PortfolioCandidateSummaryReader(TextReader lines) => _lines = lines;

    /// <summary>The next stored candidates, at most limit of them.</summary>
    public IEnumerable<PortfolioCandidateResult> ReadCandidates(int limit, CancellationToken cancellationToken)
    {
        for (var read = 0; read < limit && _lines.ReadLine() is { } line;)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (line.Length == 0)
                continue;
            read++;
            yield return WelvoroJsonSerializer.Deserialize<PortfolioCandidateResult>(line)
                ?? throw new InvalidDataException("A stored portfolio candidate is empty.");
        }
    }

    public void Dispose() => _lines.Dispose();
}
