/*
 * Immutable records describe an endpoint's contract: each query parameter, each possible response
 * with its headers, and one definition that joins an optional body, the query list and the
 * responses with action and mutation flags and a summary.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Services.RestApiCatalogue;

public sealed record RestApiQueryContract(
    string Name,
    Type Type,
    bool Required,
    object? Default,
    string Kind,
    string Summary);

public sealed record RestApiResponseContract(
    int StatusCode,
    Type[] Types,
    string[] ContentTypes,
    string? Name,
    RestApiHeaderContract[] Headers)
{
    /// <summary>A response that documents only its headers: no content types and no name.</summary>
    public RestApiResponseContract(int StatusCode, Type[] Types, RestApiHeaderContract[] Headers)
        : this(StatusCode, Types, [], null, Headers)
    {
    }
}

/// <summary>
/// Body is nullable, so a definition can have no body contract, while Query and Responses are
/// arrays that may be empty.
/// </summary>
public sealed record RestApiContractDefinition(
    string Source,
    string Kind,
    bool IsAction,
    bool IsMutation,
    RestApiBodyContract? Body,
    RestApiQueryContract[] Query,
    RestApiResponseContract[] Responses,
    string Summary);
