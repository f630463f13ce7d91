namespace WELVORO.Api.Models;

/// <summary>A new fixed margin for a live session.</summary>
public sealed class LiveFixedMarginUpdateRequest
{
}
