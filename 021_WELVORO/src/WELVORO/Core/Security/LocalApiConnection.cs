/*
 * Immutable record of a local API's URL, token and process id.
 */
namespace WELVORO.Core.Security;

public sealed record LocalApiConnection(Uri Url, string Token, int ProcessId);
