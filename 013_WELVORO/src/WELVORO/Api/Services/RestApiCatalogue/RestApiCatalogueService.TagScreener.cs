namespace WELVORO.Api.Services.RestApiCatalogue;

public sealed partial class RestApiCatalogueService
{
    /// <summary>The catalogue tag of the screener routes, the same as their OpenAPI tag.</summary>
    public const string TagScreener = WELVORO.Api.Endpoints.ScreenerTags.Group;
}
