using Microsoft.AspNetCore.Builder;

namespace WELVORO.Api.Services.RestApiCatalogue;

/// <summary>A response header a REST contract documents.</summary>
public sealed record RestApiHeaderContract(string Name, Type Type, bool Required, string? Description);

/// <summary>The request body a REST contract documents: its type, whether it is required, its content types.</summary>
public sealed record RestApiBodyContract(Type Type, bool Required, string[]? ContentTypes, bool Raw);

/// <summary>Endpoint metadata marking a route as part of the documented REST contract.</summary>
public sealed record RestApiContractMetadata(bool IsAction, bool IsMutation);

public static class RestApiContractEndpointExtensions
{
    public static TBuilder WithRestContract<TBuilder>(this TBuilder builder, bool isAction, bool isMutation)
        where TBuilder : IEndpointConventionBuilder =>
        builder.WithMetadata(new RestApiContractMetadata(isAction, isMutation));
}
