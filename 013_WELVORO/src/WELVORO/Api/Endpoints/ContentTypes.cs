namespace WELVORO.Api.Endpoints;

/// <summary>Media types the routes declare for their responses.</summary>
public static class ContentTypes
{
    public const string ApplicationJson = "application/json";
}
