namespace WELVORO.Api.Models;

/// <summary>A scaffolded plug-in project whose SDK references should point at the assemblies shipped beside the API.</summary>
public sealed class PluginReferenceRepairRequest
{
    public string ProjectFile { get; init; } = string.Empty;
}
