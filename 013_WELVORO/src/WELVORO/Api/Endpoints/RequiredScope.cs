namespace WELVORO.Api.Endpoints;

/// <summary>The token scope a route names as its own; endpoint metadata only.</summary>
public sealed record RequiredScope(string Scope);

public static class RequiredScopeExtensions
{
    public static TBuilder RequireScope<TBuilder>(this TBuilder builder, string scope) where TBuilder : IEndpointConventionBuilder =>
        builder.WithMetadata(new RequiredScope(scope));
}
