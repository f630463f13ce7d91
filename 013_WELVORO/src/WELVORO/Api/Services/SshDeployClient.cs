using Renci.SshNet;

namespace WELVORO.Api.Services;

/// <summary>SSH sessions to worker hosts, authenticated by the identity file or the user's default keys.</summary>
internal static class SshDeployClient
{
    private static readonly string[] DefaultKeyNames = ["id_ed25519", "id_ecdsa", "id_rsa"];

    public static SshClient Connect(SshConnectionInfo connection)
    {
        var keyFiles = (connection.IdentityFile is { Length: > 0 } identity
                ? [identity]
                : DefaultKeyNames.Select(name => Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", name)))
            .Where(File.Exists)
            .Select(path => new PrivateKeyFile(path))
            .ToArray();
        var client = new SshClient(connection.Host, connection.User, keyFiles);
        client.Connect();
        return client;
    }

    /// <summary>Ends every process of that name on the host, whichever of its shells answers.</summary>
    public static Task KillRemoteProcessAsync(SshConnectionInfo connection, string processName, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            using var client = Connect(connection);
            client.RunCommand($"taskkill /F /IM {processName}.exe || pkill -x {processName}");
            client.Disconnect();
        }, cancellationToken);
}
