/*
 * Carries the result of a UI command; every field, including the JSON payload, is optional and
 * null when absent.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Platform.Contracts;

namespace WELVORO.Api.Services;

public sealed record UiCommandResultInbound(
    string? Status = null,
    string? Error = null,
    JsonElement? Payload = null,
    string? Kind = null,
    string? CommandId = null);
