/*
 * Holds the results folder, a relative path defaulting to results.
 */
namespace WELVORO.Core.Configuration;

public sealed class StorageConfiguration
{
    public string ResultsFolder { get; set; } = "results";
}
