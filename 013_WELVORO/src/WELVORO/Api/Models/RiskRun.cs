namespace WELVORO.Api.Models;

/// <summary>A submitted risk run as stored in its file: its id and the file's schema version.</summary>
public sealed record RiskRun
{
    public string Id { get; init; } = "";
    public int SchemaVersion { get; init; }
}
