/*
 * Reports a parity verdict, its confidence, and whether the check finished.
 */
namespace WELVORO.Api.Models;

public sealed record ResearchParityVerdictResponse(
    string Verdict,
    double Confidence,
    bool Complete);
