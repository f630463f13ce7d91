using WELVORO.Execution;

namespace WELVORO.Licensing.Client;

public sealed partial class NativeLicenseService
{
    private static class CharPredicates
    {
        public static System.Func<char, bool> CharFilter;
    }

    /// <summary>
    /// Stores the Selnorix-issued bearer for license calls. On Windows it is protected with DPAPI for the current user,
    /// on macOS with the keychain; the plain bytes are cleared afterwards.
    /// </summary>
    public async Task WriteLicenseFileAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        var path = GetKeyPath();
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        var buffer = System.Text.Encoding.UTF8.GetBytes(accessToken);
        try
        {
            var bytes = System.OperatingSystem.IsWindows()
                ? System.Security.Cryptography.ProtectedData.Protect(buffer, optionalEntropy: null, System.Security.Cryptography.DataProtectionScope.CurrentUser)
                : System.OperatingSystem.IsMacOS() ? MacKeychainCredentialProtection.Protect(buffer, System.IO.Path.GetFullPath(path)) : buffer;
            await WriteBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer);
        }
    }
}
