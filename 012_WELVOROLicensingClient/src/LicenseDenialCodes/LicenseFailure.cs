using System.Net;
using System.Text.Json;
using WELVORO.Licensing.Client;

namespace LicenseDenialCodes;

/// <summary>
/// A failed answer of the license service: its status and, when the body is a JSON object, the
/// denial code, message and account licence id it carries.
/// </summary>
internal sealed class LicenseFailure
{
    public HttpStatusCode StatusCode { get; init; }
    public bool JsonBody { get; init; }
    public string? Code { get; init; }
    public string? Message { get; init; }
    public string? AccountLicenseId { get; init; }

    public LicenseDenialKind Kind => LicenseDenialMessages.ParseDenialKind(Code);

    /// <summary>
    /// Only a client-error answer with a known denial code speaks for the account. A server error,
    /// a body that is not JSON or an unknown code leaves the cached state alone.
    /// </summary>
    public bool IsAuthoritative =>
        JsonBody && (int)StatusCode is >= 400 and < 500 && Kind != LicenseDenialKind.NotAuthoritative;

    /// <summary>
    /// Reads "code" (or the OAuth "error"), "message" (or "error_description") and
    /// "accountLicenseId" from the body. Any other body keeps only the status.
    /// </summary>
    public static async Task<LicenseFailure> FromResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                return new LicenseFailure
                {
                    StatusCode = response.StatusCode,
                    JsonBody = true,
                    Code = Read(root, "code") ?? Read(root, "error"),
                    Message = Read(root, "message") ?? Read(root, "error_description"),
                    AccountLicenseId = Read(root, "accountLicenseId")
                };
            }
        }
        catch (JsonException)
        {
        }

        return new LicenseFailure { StatusCode = response.StatusCode };
    }

    public string Describe(string prefix) =>
        string.IsNullOrWhiteSpace(Message) ? $"{prefix} (HTTP {(int)StatusCode})" : $"{prefix}: {Message}";

    private static string? Read(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
