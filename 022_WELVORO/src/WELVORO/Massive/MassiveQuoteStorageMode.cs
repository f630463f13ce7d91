namespace WELVORO.Massive;

/// <summary>
/// Controls how much quote data is downloaded and retained.
/// </summary>
public enum MassiveQuoteStorageMode
{
    /// <summary>Download every field available (default).</summary>
    Full,
    /// <summary>Retain only the core fields needed for execution.</summary>
    ExecutionCore,
}
