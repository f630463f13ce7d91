namespace WELVORO.Api.Services;

/// <summary>
/// A file of a loaded plugin's payload: where it came from and where it is staged, relative to the
/// staging folder; Content holds the file's text when it is sent to a worker.
/// </summary>
public sealed record LoadedPluginSourceFile(string SourcePath, string RelativeDestinationPath)
{
    public string? Content { get; init; }
}
