/*
 * Checks Windows identities. IdentityHelper returns the current process user's SID, and
 * TokenAuthorization decides whether the process behind an HTTP connection runs as an expected
 * SID. The check finds the client's process id, opens that process and its token with query-only
 * rights, and compares the token's user SID. It then confirms that the connection still resolves
 * to the same process id.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;
using Microsoft.Win32.SafeHandles;

namespace WalkForwardAudit;

[SupportedOSPlatform("windows")]
internal static class IdentityHelper
{
    /// <summary>
    /// Returns null for anonymous, system, unauthenticated, LocalService or NetworkService
    /// identities, so a SID comes back only for other authenticated users.
    /// </summary>
    internal static string? GetCurrentUserSid()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var user = identity.User;

        if (user == null || identity.IsAnonymous || identity.IsSystem || identity.IsAuthenticated is false)
        {
            return null;
        }

        if (user.IsWellKnown(WellKnownSidType.LocalServiceSid)
            || user.IsWellKnown(WellKnownSidType.NetworkServiceSid))
        {
            return null;
        }

        return user.Value;
    }
}

internal static partial class TokenAuthorization
{
    /// <summary>
    /// Win32 access masks that limit OpenProcess and OpenProcessToken to query rights.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;

    public static bool IsConnectionUserSid(HttpContext httpContext, string expectedWindowsSid)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        if (string.IsNullOrEmpty(expectedWindowsSid))
        {
            return false;
        }

        var connection = httpContext.Connection;

        try
        {
            int? clientPid = FindClientProcessId(connection);
            // A missing, zero or negative process id cannot be opened, so it fails the check.
            if (clientPid is null or <= 0)
            {
                return false;
            }

            using var processHandle = OpenProcess(ProcessQueryLimitedInformation, false, clientPid.Value);
            if (processHandle.IsInvalid)
            {
                return false;
            }

            if (!OpenProcessToken(processHandle, TokenQuery, out var processTokenHandle))
            {
                return false;
            }

            // Using declarations dispose in reverse order: the identity first, then the token
            // handle, then the process handle.
            using var processTokenHandleScope = processTokenHandle;
            using var identity = new WindowsIdentity(processTokenHandle.DangerousGetHandle());
            // The process id is looked up a second time, so a match counts only if the connection
            // still maps to the process whose token was read.
            return identity.User?.Value == expectedWindowsSid
                && FindClientProcessId(connection) == clientPid.Value;
        }
        catch (Exception exception) when (
            exception is System.Security.SecurityException
            or UnauthorizedAccessException
            or ArgumentException
            or System.ComponentModel.Win32Exception)
        {
            // Security, access, argument and Win32 failures count as a mismatch, and any other
            // exception type reaches the caller.
            return false;
        }
    }

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern SafeProcessHandle OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("advapi32.dll", ExactSpelling = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle ProcessHandle, uint DesiredAccess, out SafeAccessTokenHandle TokenHandle);
}
