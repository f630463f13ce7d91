namespace WELVORO.Api.Services.DevicePush;

using System.Security.Cryptography;
using System.Text;

public static partial class DevicePushKeys
{
    /// The dedupe key as it is sent: lowercase hex SHA-256 of the UTF-8 key, 64 characters for any
    /// key length, so equal keys always collapse to the same push.
    public static string Hash(string key) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
}
