/*
 * Converts a license denial, made of a kind and an optional code, to and from a small JSON
 * payload. FromJson parses defensively and falls back to a sign-in-required denial. The two
 * factories decide which codes are kept. ToJson writes the kind, any code and the current UTC
 * time.
 */
using System;

using System.IO;

using System.Text.Json;

using WELVORO.Licensing.Client;

using Localization;

namespace LicenseDenialCodes;

internal sealed record LicenseDenial(

LicenseDenialKind Kind,

string? Code

)

{

/// <summary>
/// Payloads above this many bytes are rejected before any parsing.
/// </summary>
private const int MaxWirePayloadSizeBytes = 4096;

public static LicenseDenial WithSignInRequired(string? code)

{

// The code is kept only when ParseDenialKind also classifies it as sign-in-required; otherwise it
// becomes null.
return new LicenseDenial(LicenseDenialKind.SignInRequired, LicenseDenialMessages.ParseDenialKind(code) == LicenseDenialKind.SignInRequired ? code : null);

}

public static LicenseDenial FromSuspended(string? code)

{

return new LicenseDenial(LicenseDenialKind.Suspended, code);

}

public static LicenseDenial FromJson(byte[] blobBytes)

{

// Anything empty, oversized, malformed or unrecognised yields a plain sign-in-required denial.

if (blobBytes.Length <= 0 || blobBytes.Length > MaxWirePayloadSizeBytes) return WithSignInRequired(null);

try

{

using var doc = JsonDocument.Parse(blobBytes);

if (doc.RootElement.ValueKind != JsonValueKind.Object) return WithSignInRequired(null);

if (!doc.RootElement.TryGetProperty(StringTable.Text129(), out var kindEl) || kindEl.ValueKind != JsonValueKind.String)

return WithSignInRequired(null);

string? code = null;

if (doc.RootElement.TryGetProperty(StringTable.Text130(), out var codeEl) && codeEl.ValueKind == JsonValueKind.String)

code = codeEl.GetString();

// Suspension needs both the Text131 kind and a code classified as Suspended; any other combination
// becomes sign-in-required.
if (kindEl.ValueEquals(StringTable.Text131()) && LicenseDenialMessages.ParseDenialKind(code) == LicenseDenialKind.Suspended)

return FromSuspended(code);

return WithSignInRequired(code);

}

catch (JsonException)

{

return WithSignInRequired(null);

}

}

public byte[] ToJson()

{

using var ms = new MemoryStream();

// The inner using disposes, and so flushes, the writer before ToArray reads the buffer.
using (var w = new Utf8JsonWriter(ms))

{

w.WriteStartObject();

// Every kind other than Suspended is written as Text132.
w.WriteString(StringTable.Text129(), Kind == LicenseDenialKind.Suspended ? StringTable.Text131() : StringTable.Text132());

if (Code is not null) w.WriteString(StringTable.Text130(), Code);

// FromJson never reads this timestamp.
w.WriteString(StringTable.Text133(), DateTime.UtcNow);

w.WriteEndObject();

}

return ms.ToArray();

}

}
