namespace WELVORO.Api.Models;

/// <summary>
/// Why a job failed, stored by name with its result. No file names a classification, so a
/// stored one is rejected as unknown.
/// </summary>
public enum JobFailureClassification
{
}
