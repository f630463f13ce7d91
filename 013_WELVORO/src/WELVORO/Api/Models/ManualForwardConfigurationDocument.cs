/*
 * Positional record for a saved manual-forward configuration: schema version, timestamps, optional
 * machine details and the workspace.
 */
using System.Text.Json.Serialization;

namespace WELVORO.Api.Models;

/// <summary>
/// System.Text.Json throws when the input JSON has a property that matches no member, instead of
/// ignoring it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ManualForwardConfigurationDocument(
    string Name,
    int SchemaVersion,
    string? ApplicationVersion,
    Guid? PublicInstanceId,
    string? MachineName,
    string? OsDescription,
    DateTime SavedAtUtc,
    DateTime ProfileUpdatedAtUtc,
    ManualForwardWorkspaceConfiguration Workspace,
    Guid? ConfigurationId = null);
