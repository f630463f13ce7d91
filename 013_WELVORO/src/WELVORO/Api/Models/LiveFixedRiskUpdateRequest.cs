namespace WELVORO.Api.Models;

/// <summary>A new fixed risk for a live session, sent to the worker that runs it.</summary>
public sealed class LiveFixedRiskUpdateRequest
{
}
