/*
 * Tests the two file readers for the local API's secrets. BearerTokenFile reads a token and
 * refuses files that are short, malformed, missing or group-readable. LocalApiConnectionFile
 * writes and reads a URL, a token and the owning process id. Each test instance works in its own
 * temporary directory, which is deleted on dispose.
 */
using WELVORO.Core.Security;
using Xunit;

namespace WELVORO.Tests.Core;

public sealed class SecretFileTests : IDisposable
{
    // 32 random bytes in base64url: 43 characters.
    private const string Token = "q2Xx1zY0b4mN8pR5tU7wV9aC3dE6fG1hJ2kL4nP6rS8";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh directory.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("welvoro-core-").FullName;

    /// <summary>
    /// By default the file is readable and writable by its owner only; the mode is set only where
    /// Unix file modes exist.
    /// </summary>
    private string OwnerOnlyFile(string name, string content, UnixFileMode mode = UnixFileMode.UserRead | UnixFileMode.UserWrite)
    {
        var path = Path.Combine(_directory, name);
        File.WriteAllText(path, content);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, mode);
        return path;
    }

    [Fact]
    public void BearerTokenFileDropsOneLineEndAndRefusesWeakOrExposedTokens()
    {
        // A single trailing CRLF is dropped before the token is returned.
        Assert.Equal(Token, BearerTokenFile.Read(OwnerOnlyFile("token", Token + "\r\n"), "--token-file"));
        // 42 characters, one short of the full length, is refused.
        Assert.Throws<InvalidOperationException>(() => BearerTokenFile.Read(OwnerOnlyFile("short", Token[..42]), "--token-file"));
        // Two line ends are more than the one that is dropped, so the token is refused.
        Assert.Throws<InvalidOperationException>(() => BearerTokenFile.Read(OwnerOnlyFile("twice", Token + "\n\n"), "--token-file"));
        Assert.Throws<InvalidOperationException>(() => BearerTokenFile.Read(Path.Combine(_directory, "missing"), "--token-file"));
        // Group read access is refused, and this is checked only on systems with Unix file modes.
        if (!OperatingSystem.IsWindows())
            Assert.Throws<InvalidOperationException>(() => BearerTokenFile.Read(
                OwnerOnlyFile("shared", Token, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead), "--token-file"));
    }

    [Fact]
    public void LocalApiConnectionFileRoundTripsLoopbackConnectionsOnly()
    {
        var path = Path.Combine(_directory, LocalApiConnectionFile.FileName);
        LocalApiConnectionFile.Write(path, new LocalApiConnection(new Uri("http://127.0.0.1:5080/"), Token, 42));
        var read = LocalApiConnectionFile.Read(path);
        Assert.Equal(new Uri("http://127.0.0.1:5080/"), read.Url);
        Assert.Equal((Token, 42), (read.Token, read.ProcessId));

        // A delete by another process id leaves the file in place, and only the owner id 42
        // removes it.
        LocalApiConnectionFile.DeleteIfOwnedBy(path, 7);
        Assert.True(File.Exists(path));
        LocalApiConnectionFile.DeleteIfOwnedBy(path, 42);
        Assert.False(File.Exists(path));

        // A URL on a host that is not loopback is refused on read.
        var remote = OwnerOnlyFile("remote.json", $$"""{"Url":"http://example.com:5080","Token":"{{Token}}","ProcessId":1}""");
        Assert.Throws<InvalidOperationException>(() => LocalApiConnectionFile.Read(remote));
        // A loopback URL that carries a path is also refused.
        var pathUrl = OwnerOnlyFile("path.json", $$"""{"Url":"http://localhost:5080/api","Token":"{{Token}}"}""");
        Assert.Throws<InvalidOperationException>(() => LocalApiConnectionFile.Read(pathUrl));
    }

    /// <summary>
    /// The recursive delete also removes every file the tests wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_directory, recursive: true);
}
