namespace WELVORO.Api.Models;

/// <summary>Reply to a removal that succeeded; Id and Message are set when the route names them.</summary>
public sealed record DeletedResponse
{
    public DeletedResponse()
    {
    }

    public DeletedResponse(string id, bool deleted, string message)
    {
        Id = id;
        Deleted = deleted;
        Message = message;
    }

    public string? Id { get; init; }
    public bool Deleted { get; init; } = true;
    public string? Message { get; init; }
}
