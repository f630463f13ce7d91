/*
 * Resolves the CQG endpoint, user, password, client app id and private label from four sources:
 * explicit arguments, the saved credential store, owner-only secret files, and configuration. The
 * user and the password are chosen separately, and the password must pair with the chosen user.
 * Passwords from saved sources are withheld when the caller asks for an endpoint that differs from
 * the saved one.
 */
using WELVORO.Core.Security;

namespace WELVORO.Core.Configuration;

public static class CqgCredentialResolver
{
    /// <summary>
    /// Largest number of bytes read from each user or password file.
    /// </summary>
    const int MaxSecretFileBytes = 4096;

    public static CqgResolvedCredentials Resolve(CqgApiConfiguration configuration, string dataFolder, string? uri = null, string? user = null, string? password = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // Load returns null when no store exists, so the stored?. reads below fall through to
        // configuration.
        CqgStoredCredentials? stored = CqgCredentialStore.Load(configuration.ResolveCredentialStorePath(dataFolder));
        // A blank path yields null without touching the disk; file contents are trimmed.
        string? fileUser = Text(configuration.UserFilePath, "CQG user file");
        string? filePassword = Text(configuration.PasswordFilePath, "CQG password file");

        // Saved passwords are only offered when no other endpoint was requested explicitly.
        string? explicitUri = Text(uri);
        // For example, an explicit uri pointing at another host than the stored one turns every
        // non-explicit password below into null, while an explicit password still applies.
        bool sameEndpoint = explicitUri is null
            || SameEndpoint(explicitUri, Text(stored?.Uri) ?? Text(configuration.Uri) ?? CqgApiConfiguration.DefaultUri);

        // Array order is priority order for both the user and password searches.
        var candidates = new[]
        {
            (Source: CqgCredentialSource.Explicit, User: Text(user), Password: Secret(password)),
            (Source: CqgCredentialSource.Store, User: Text(stored?.User), Password: sameEndpoint ? Secret(stored?.Password) : null),
            (Source: CqgCredentialSource.SecretFiles, User: Text(fileUser), Password: sameEndpoint ? Secret(filePassword) : null),
            (Source: CqgCredentialSource.Configuration, User: Text(configuration.User), Password: sameEndpoint ? Secret(configuration.Password) : null)
        };

        // Same fallback chain as the endpoint comparison above, so the validated uri is the one
        // the passwords were judged against.
        string? requested = Text(uri);
        if (requested is null)
            requested = Text(stored?.Uri) ?? Text(configuration.Uri) ?? CqgApiConfiguration.DefaultUri;
        configuration.ValidateServerUri(requested);

        string? selectedUser = null;
        CqgCredentialSource userSource = CqgCredentialSource.None;
        for (int index = 0; index < candidates.Length; index++)
        {
            if (candidates[index].User is null) continue;
            selectedUser = candidates[index].User;
            userSource = candidates[index].Source;
            break;
        }

        string? selectedPassword = null;
        CqgCredentialSource passwordSource = CqgCredentialSource.None;
        // A password is taken only if its row has no user or its user matches the chosen one. For
        // example, explicit user "a" with a store row of user "b" plus password skips the store
        // and can take a secret-file password whose user file is absent.
        for (int passwordIndex = 0; passwordIndex < candidates.Length; passwordIndex++)
        {
            if (candidates[passwordIndex].Password is null) continue;
            if (candidates[passwordIndex].User is null
                || selectedUser is null
                || string.Equals(candidates[passwordIndex].User, selectedUser, StringComparison.Ordinal))
            {
                selectedPassword = candidates[passwordIndex].Password;
                passwordSource = candidates[passwordIndex].Source;
                break;
            }
        }

        return new CqgResolvedCredentials
        {
            Uri = requested,
            User = selectedUser,
            Password = selectedPassword,
            ClientAppId = Text(stored?.ClientAppId) ?? Text(configuration.ClientAppId) ?? CqgApiConfiguration.DefaultClientAppId,
            PrivateLabel = Text(stored?.PrivateLabel) ?? Text(configuration.PrivateLabel),
            UserSource = userSource,
            PasswordSource = passwordSource
        };
    }

    private static string? Text(string? preferred, string settingName)
        => !string.IsNullOrWhiteSpace(preferred) ? OwnerOnlySecretFile.ReadUtf8(preferred!, settingName, MaxSecretFileBytes).Trim() : null;

    private static string? Text(string? value)
        => !string.IsNullOrWhiteSpace(value) ? value!.Trim() : null;

    /// <summary>
    /// Passwords are not trimmed; only null or empty counts as missing.
    /// </summary>
    private static string? Secret(string? value)
        => value?.Length > 0 ? value : null;

    /// <summary>
    /// Falls back to case-insensitive text equality when either side is not an absolute URI.
    /// Otherwise scheme, host, path and port are compared, and StrongPort makes an omitted default
    /// port equal the explicit one.
    /// </summary>
    private static bool SameEndpoint(string left, string right)
    {
        if (!Uri.TryCreate(left, UriKind.Absolute, out Uri? leftUri) ||
            !Uri.TryCreate(right, UriKind.Absolute, out Uri? rightUri))
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

        return Uri.Compare(leftUri, rightUri,
            UriComponents.Scheme | UriComponents.Host | UriComponents.Path | UriComponents.StrongPort,
            UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }
}
