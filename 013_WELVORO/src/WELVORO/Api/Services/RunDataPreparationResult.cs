using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The outcome of <see cref="IRunDataPreparation.PrepareAsync"/>: whether the data was checked,
/// the last preparation status, and the warnings the run keeps.
/// </summary>
public sealed record RunDataPreparationResult(
    bool Checked,
    RunDataPreparationStatusDto? Status,
    IReadOnlyList<string> Warnings);
