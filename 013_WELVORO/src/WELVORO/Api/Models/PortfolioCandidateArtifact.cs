namespace WELVORO.Api.Models;

/// <summary>
/// One instrument of one strategy in a portfolio candidate: the strategy's artifact (Run), its
/// stored source, the instrument (Member), the key that groups the candidate's instruments and
/// whether the instrument is its strategy's primary one.
/// </summary>
public record PortfolioCandidateArtifact<TRun, TSource, TMember, TKey, TFlag>(
    TRun Run,
    TSource Source,
    TMember Member,
    TKey InstrumentKey,
    TFlag IsPrimaryInstrument);
