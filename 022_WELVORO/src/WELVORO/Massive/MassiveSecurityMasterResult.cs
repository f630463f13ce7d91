namespace WELVORO.Massive;

/// <summary>
/// Represents the outcome of a security master download operation.
/// </summary>
public sealed class MassiveSecurityMasterResult
{
    /// <summary>
    /// Gets a value indicating whether the operation completed successfully.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Gets the number of symbols in the security master.
    /// </summary>
    public int SymbolCount { get; init; }

    /// <summary>
    /// Gets the file path where the ticker symbols list was saved.
    /// </summary>
    public string SymbolsPath { get; init; } = string.Empty;

    /// <summary>
    /// Gets the file path where the corporate action schedule was saved.
    /// </summary>
    public string SchedulePath { get; init; } = string.Empty;

    /// <summary>
    /// Gets the folder path for corporate action data.
    /// </summary>
    public string CorporateActionsFolder { get; init; } = string.Empty;

    /// <summary>
    /// Gets the error message, if any.
    /// </summary>
    public string? Error { get; init; }
}
