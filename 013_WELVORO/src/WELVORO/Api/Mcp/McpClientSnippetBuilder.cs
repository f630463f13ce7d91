/*
 * Builds ready-to-paste MCP client connection snippets, and separately switches companion access
 * to the local API on or off. ResolveStdioLaunchPlan chooses how a local stdio server process is
 * started. BuildSnippets then combines that plan with the resolved base and HTTP URLs and a
 * bearer-token decision into five entries: an HTTP URL, an SSE JSON config, a stdio command line
 * and two stdio JSON configs. SetEnabled runs under a lock: it persists the access flag, publishes
 * or deletes the connection file, then reports whether that file exists on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;
using WELVORO.Core.Security;
using Microsoft.Extensions.Logging;
using Validation;

namespace WELVORO.Api.Mcp;

public sealed partial class McpClientSnippetBuilder
{
    private readonly WelvoroConfiguration configuration;
    /// <summary>
    /// May be null; in that case only the remote checks in BuildSnippets can make a bearer token
    /// required.
    /// </summary>
    private readonly SecuredApiListener? listener;
    private readonly bool httpTransportEnabled;
    private readonly bool? includeBillingTools;
    /// <summary>
    /// First directory searched for a launchable binary; it is skipped when empty or whitespace.
    /// </summary>
    private readonly string installDirectory;
    private readonly string productInstallDirectory;

    /// <summary>
    /// Each candidate directory is tried in order: first a native executable, then a launcher
    /// assembly run through dotnet. Only when neither exists anywhere does it fall back to `dotnet
    /// run` on a project, ending with --mcp-stdio.
    /// </summary>
    private ServerLaunchInfo ResolveStdioLaunchPlan()
    {
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(installDirectory))
            candidates.Add(installDirectory);

        // The process directory is searched only when installDirectory equals
        // AppContext.BaseDirectory (case-insensitive) and is not already listed, so a custom
        // install directory is searched alone.
        var processDirectory = Path.GetDirectoryName(Environment.ProcessPath);
        if (!string.IsNullOrWhiteSpace(processDirectory) &&
            !candidates.Contains(processDirectory, StringComparer.OrdinalIgnoreCase) &&
            string.Equals(installDirectory, AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase))
        {
            candidates.Add(processDirectory);
        }

        var primaryExecutableName = OperatingSystem.IsWindows() ? "WELVORO.exe" : "WELVORO";

        foreach (var candidate in candidates)
        {
            var primaryExecutablePath = Path.Combine(candidate, primaryExecutableName);
            // A native executable needs no prefix arguments and is marked available.
            if (File.Exists(primaryExecutablePath))
                return new ServerLaunchInfo(primaryExecutablePath, Array.Empty<string>(), primaryExecutablePath, true);

            var launcherAssemblyPath = Path.Combine(candidate, "WELVORO.Launcher.dll");
            // The assembly path becomes the only prefix argument to dotnet.
            if (File.Exists(launcherAssemblyPath))
                return new ServerLaunchInfo("dotnet", new[] { launcherAssemblyPath }, launcherAssemblyPath, true);
        }

        var projectPath = ResolveStdioProjectPath();
        var projectAvailable = !string.IsNullOrWhiteSpace(projectPath) && File.Exists(projectPath);
        // Availability depends on the project file existing on disk; if the resolved path is null,
        // a relative default project path is used and the plan is reported unavailable.
        return new ServerLaunchInfo("dotnet", new[] { "run", "--project", projectPath ?? "src/WELVORO.Api/WELVORO.Api.csproj", "--mcp-stdio" }, projectPath, projectAvailable);
    }

    public IReadOnlyList<McpConnectionSnippet> BuildSnippets(string? requestedBaseUrl = null)
    {
        var resolvedBaseUrl = ResolveBaseUrl(requestedBaseUrl);
        var resolvedHttpUrl = ResolveHttpUrl(requestedBaseUrl);
        var stdio = ResolveStdioLaunchPlan();
        var stdioAvailable = stdio.IsAvailable;
        // A case-insensitive prefix match. When it matches, remote detection is skipped, so
        // --allow-remote is never added, but a bearer token is still required.
        var fixedRemoteBase = resolvedBaseUrl.StartsWith("http://203.0.113.10:", StringComparison.OrdinalIgnoreCase);
        var remoteEndpoint = !fixedRemoteBase && IsRemoteEndpoint();
        // Example: a local endpoint whose listener requires a bearer gives remoteEndpoint false
        // and requiresBearer true.
        var requiresBearer = fixedRemoteBase || remoteEndpoint || (listener?.RequiresBearer ?? false);
        // Copies the plan's prefix args so that appending the resource and token flags leaves the
        // plan unchanged. Example: with a launcher assembly found and a bearer required, the args
        // become [dll path, --resource, base URL, --bearer-token-env-var,
        // WELVORO_MCP_BEARER_TOKEN].
        var codexArgs = new List<string>(stdio.PrefixArgs);
        if (remoteEndpoint)
            codexArgs.Add("--allow-remote");

        codexArgs.Add("--resource");
        codexArgs.Add(resolvedBaseUrl);
        if (requiresBearer)
        {
            // Only the environment variable name is written into the args, so the snippet never
            // carries the token value itself.
            codexArgs.Add("--bearer-token-env-var");
            codexArgs.Add("WELVORO_MCP_BEARER_TOKEN");
        }

        var vscode = new Dictionary<string, object?>
        {
            ["type"] = "sse",
            ["url"] = resolvedHttpUrl
        };

        var stdioServer = new Dictionary<string, object?>
        {
            ["command"] = stdio.Command,
            ["args"] = codexArgs
        };

        // Points at the same command and args objects as stdioServer, so both serialized configs
        // show identical launch arguments.
        var geminiCli = new Dictionary<string, object?>
        {
            ["mcpServers"] = new Dictionary<string, object?>
            {
                ["welvoro"] = new Dictionary<string, object?>
                {
                    ["command"] = stdioServer["command"],
                    ["args"] = stdioServer["args"]
                }
            }
        };

        // The remote case is checked first, so its note wins even when a bearer token is also
        // required.
        var vscodeNotes = remoteEndpoint
            ? "Remote clients must connect through the stdio launcher for this endpoint."
            : requiresBearer
                ? "This endpoint requires a bearer token; use the stdio launcher instead."
                : "Paste into .vscode/mcp.json for a portable WELVORO MCP server entry using SSE transport.";

        // Every token, the command included, goes through Quote before being joined with single
        // spaces.
        var codexCommand = codexArgs.Count > 0
            ? $"{Quote(stdio.Command)} {string.Join(' ', codexArgs.Select(Quote))}"
            : Quote(stdio.Command);

        var remoteNotes = remoteEndpoint
            ? "Remote clients must connect through the stdio launcher for this endpoint."
            : requiresBearer
                ? "This endpoint requires a bearer token; use the stdio launcher instead."
                : "Recommended for MCP clients that already understand the MCP HTTP transport.";

        var localNotes = remoteEndpoint
            ? "The repo is present, but this runtime could not be launched automatically. Build WELVORO locally to run the stdio entrypoint."
            : "Runs WELVORO from the current repository via dotnet and keeps the existing stdio contract.";

        // The two HTTP-based entries are marked unsupported whenever a bearer token is required;
        // the three stdio entries depend only on whether the launch plan is available.
        return
        [
            new McpConnectionSnippet
            {
                Id = "remote-http",
                Title = "Remote MCP (HTTP)",
                Transport = "sse",
                Format = "url",
                Content = resolvedHttpUrl,
                Notes = remoteNotes,
                Supported = !requiresBearer
            },
            new McpConnectionSnippet
            {
                Id = "vscode-http",
                Title = "VS Code MCP Config",
                Transport = "sse",
                Format = "json",
                Content = WelvoroJsonSerializer.Serialize(vscode, jsonOptions),
                Notes = vscodeNotes,
                Supported = !requiresBearer
            },
            new McpConnectionSnippet
            {
                Id = "local-stdio",
                Title = "Local MCP (stdio)",
                Transport = "stdio",
                Format = "url",
                Content = codexCommand,
                Notes = localNotes,
                Supported = stdioAvailable
            },
            new McpConnectionSnippet
            {
                Id = "codex",
                Title = "OpenAI Codex",
                Transport = "stdio",
                Format = "json",
                Content = WelvoroJsonSerializer.Serialize(stdioServer, jsonOptions),
                Notes = "Matches the current Codex `config.toml` MCP shape used by WELVORO and documented upstream.",
                Supported = stdioAvailable
            },
            new McpConnectionSnippet
            {
                Id = "gemini-cli",
                Title = "Gemini CLI",
                Transport = "stdio",
                Format = "json",
                Content = WelvoroJsonSerializer.Serialize(geminiCli, jsonOptions),
                Notes = "Uses Gemini CLI's `httpUrl` MCP shape from the current upstream docs. If you need WELVORO's static bearer token in Gemini, use an embedded server definition with `Authorization` in `headers` instead.",
                Supported = stdioAvailable
            }
        ];
    }

    /// <summary>
    /// Walks up from each start directory in turn. The first ancestor holding WELVORO.sln or a src
    /// folder wins, and null means none matched.
    /// </summary>
    private static string? FindRepositoryRoot()
    {
        // Searched in this order: the working directory, the app base directory, then the process
        // directory. An unknown process path becomes an empty string, which the loop skips.
        var candidates = new[]
        {
            Directory.GetCurrentDirectory(),
            AppContext.BaseDirectory,
            Path.GetDirectoryName(Environment.ProcessPath) ?? string.Empty
        };

        for (var index = 0; index < candidates.Length; index++)
        {
            var candidate = candidates[index];
            if (string.IsNullOrWhiteSpace(candidate))
                continue;

            // GetFullPath turns relative paths into absolute ones; the walk ends after the
            // filesystem root, whose Parent is null.
            var current = new DirectoryInfo(Path.GetFullPath(candidate));
            while (current is not null)
            {
                // A src folder alone is enough to match, so the nearest ancestor containing any
                // src directory is returned even without the solution file.
                if (File.Exists(Path.Combine(current.FullName, "WELVORO.sln")) ||
                    Directory.Exists(Path.Combine(current.FullName, "src")))
                {
                    return current.FullName;
                }

                current = current.Parent;
            }
        }

        return null;
    }
}

public sealed partial class McpCompanionAccessService
{
    private readonly string? configPath;
    private readonly int listenPort;
    private readonly string? listenHost;
    private readonly ILogger<McpCompanionAccessService> logger;

    public McpCompanionAccessStatusResponse SetEnabled(bool enabled)
    {
        lock (syncLock)
        {
            // Without a config path nothing is written, and the status reports non-customer mode
            // with access disabled.
            if (string.IsNullOrWhiteSpace(configPath))
                return new McpCompanionAccessStatusResponse { CustomerMode = false, Enabled = false, ConnectionFilePath = null, ConnectionFilePublished = false };

            // The flag is persisted before the connection file is published or removed.
            StartupCoordinator.SetCompanionAccess(configPath, enabled);
            var resolved = Path.Combine(configPath, LocalApiConnectionFile.FileName);
            if (enabled)
            {
                // With no listen host, the flag is still set but no file is published, so the
                // response reports Enabled true and ConnectionFilePublished false.
                if (!string.IsNullOrWhiteSpace(listenHost))
                    StartupCoordinator.PublishConnectionFile(configPath, listenPort, listenHost, logger);
            }
            else
            {
                StartupCoordinator.RevokeCompanionAccess(configPath);
                // IO and access errors while deleting are logged rather than thrown, so a file
                // left behind shows up as ConnectionFilePublished true.
                try { if (File.Exists(resolved)) File.Delete(resolved); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { logger.LogWarning(ex, "Could not clear the MCP companion connection file."); }
            }

            // The published flag is read from disk after the changes, so it reports the actual
            // outcome rather than the requested state.
            return new McpCompanionAccessStatusResponse
            {
                CustomerMode = true,
                Enabled = enabled,
                ConnectionFilePath = resolved,
                ConnectionFilePublished = File.Exists(resolved)
            };
        }
    }
}
