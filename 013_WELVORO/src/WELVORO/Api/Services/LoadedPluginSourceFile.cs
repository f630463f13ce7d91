namespace WELVORO.Api.Services;

/// <summary>A file of a loaded plugin's payload: where it came from and where it is staged, relative to the staging folder.</summary>
public sealed record LoadedPluginSourceFile(string SourcePath, string RelativeDestinationPath);
