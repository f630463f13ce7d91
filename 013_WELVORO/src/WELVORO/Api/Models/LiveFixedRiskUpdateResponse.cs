namespace WELVORO.Api.Models;

/// <summary>A worker's answer to a change of a live session's fixed risk.</summary>
public sealed record LiveFixedRiskUpdateResponse;
