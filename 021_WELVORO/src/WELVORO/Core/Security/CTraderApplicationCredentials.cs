/*
 * Finds a state directory from two environment variables and falls back to the local WELVORO data
 * directory. A directory is derived only when WELVORO_STATE_DIR is exactly "artifacts" and
 * WELVORO_ARTIFACT_ROOT is a fully qualified path.
 */
namespace WELVORO.Core.Security;

public static class CTraderApplicationCredentials
{
    public static string GetStateDirectory()
    {
        return ResolveEffectiveStateDirectory(
            Environment.GetEnvironmentVariable("WELVORO_STATE_DIR"),
            Environment.GetEnvironmentVariable("WELVORO_ARTIFACT_ROOT"))
            ?? LocalDevelopmentSecrets.GetWelvoroLocalDataDirectory(null);
    }

    internal static string? ResolveEffectiveStateDirectory(
        string? resolvedArtifactRoot,
        string? artifactRootEnvironment)
    {
        // The comparison is ordinal, so "Artifacts" falls through to null. For example,
        // "artifacts" with root "/srv/art" yields "/srv/art/runtime", while a relative root such
        // as "art" yields null.
        if (string.Equals(resolvedArtifactRoot, "artifacts", StringComparison.Ordinal))
        {
            return artifactRootEnvironment is null || !Path.IsPathFullyQualified(artifactRootEnvironment)
                ? null
                : Path.Combine(artifactRootEnvironment, "runtime");
        }

        return null;
    }
}
