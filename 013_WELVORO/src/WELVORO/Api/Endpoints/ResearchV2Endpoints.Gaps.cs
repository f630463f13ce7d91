/*
 * Points the research endpoints at the application's shared JSON serializer options.
 */
using System.Text.Json;
using WELVORO.Api.Serialization;

namespace WELVORO.Api.Endpoints;

public static partial class ResearchV2Endpoints
{
    private static readonly JsonSerializerOptions JsonOptions = WelvoroJsonSerializer.Options;
}
