namespace WELVORO.Api.Models;

/// <summary>
/// Why a job failed, stored by name with its result. No classification is named, so a
/// stored one is rejected as unknown.
/// </summary>
public enum JobFailureClassification
{
}
