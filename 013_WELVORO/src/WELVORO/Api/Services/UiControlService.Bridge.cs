/*
 * Runs remote UI commands. InvokeAsync finds the command's descriptor, picks and checks its
 * target, normalizes a copy of the arguments through the descriptor's own normalizer, and
 * broadcasts one message with a fresh command id over the WebSocket handler. Every public entry
 * first checks that remote control is enabled. The descriptor catalog is filled lazily on first
 * use and then shared by lookups and GetCatalog. All the Normalize methods end in
 * NormalizeArguments, which drops nulls, fills defaults and enforces required parameters;
 * NormalizeListed adds a value check on top.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Services;

/// <summary>
/// The bridge half: commands are looked up in the catalog, their arguments checked and filled
/// from the parameters' defaults, and the command is sent to the connected terminals.
/// </summary>
public sealed partial class UiControlService
{
    /// <summary>
    /// Keyed by command name without case, so "Logs.List" finds logs.list. The dictionary is also
    /// the lock guarding its own first fill, and an empty dictionary means the catalog is not built
    /// yet.
    /// </summary>
    private readonly Dictionary<string, UiCommandDescriptor> _descriptors = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The values the listed command's required parameter takes: where the UI opens what it names.</summary>
    private static readonly string[] ListedValues = [mainWindow, newWindow];

    public UiControlService(WebSocketHandler wsHandler, IOptions<WelvoroConfiguration> config, ILogger<UiControlService> logger)
    {
        _wsHandler = wsHandler;
        _config = config;
        _logger = logger;
    }

    public async Task<UiCommandResult> InvokeAsync(UiInvokeCommandRequest request)
    {
        // Checked before the request itself, so with remote control off even a null request gets
        // UiControlDisabledException.
        EnsureEnabled();
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.Command))
            throw new ArgumentException("Field 'command' is required.");
        // The name is trimmed before the lookup, and what is sent is the descriptor's Name, not
        // the caller's spelling.
        var descriptor = Descriptors().GetValueOrDefault(request.Command.Trim())
            ?? throw new ArgumentException($"Unknown UI command '{request.Command.Trim()}'.");
        // A blank target falls back to the descriptor's first target. A given target must be among
        // the descriptor's targets, ignoring case, and is sent as the caller wrote it.
        var target = string.IsNullOrWhiteSpace(request.Target) ? descriptor.Targets[0] : request.Target.Trim();
        if (!descriptor.Targets.Contains(target, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException($"UI command '{descriptor.Name}' cannot target '{target}'.");
        // Args are deep-cloned so the normalizer's removals and defaults never change the
        // request's own node. Absent args become an empty object so defaults still apply, and args
        // that are not a JSON object make AsObject throw.
        var args = descriptor.Normalize(descriptor, request.Args?.DeepClone().AsObject() ?? new JsonObject());
        var message = new UiCommandWsMessage { CommandId = Guid.NewGuid().ToString("N"), Command = descriptor.Name, Target = target, Args = args };
        // Sent to every connected client. Nothing here waits for an answer, so the result only
        // reports that the message went out.
        await _wsHandler.BroadcastToAllAsync(message).ConfigureAwait(false);
        _logger.LogInformation("UI command {Command} sent to {Target} as {CommandId}", descriptor.Name, target, message.CommandId);
        // The returned text is the normalized arguments, so a caller sees the defaults that were
        // filled in.
        return new UiCommandResult("sent", null!, false, 0, message.CommandId, null, args.ToJsonString(), null!);
    }

    public UiCommandCatalogResponse GetCatalog()
    {
        EnsureEnabled();
        // Names are sorted ordinally, so upper-case letters sort before lower-case ones and
        // commands.invokeCatalog comes before logs.list.
        return new UiCommandCatalogResponse
        {
            Commands = Descriptors().Values.OrderBy(descriptor => descriptor.Name, StringComparer.Ordinal)
                .Select(descriptor => new UiCommandCatalogEntry(descriptor.Name, descriptor.Description, descriptor.Targets, descriptor.Parameters))
                .ToList()
        };
    }

    public UiStateResponse GetCurrentState()
    {
        EnsureEnabled();
        // Read once into a local so the snapshot and its time come from the same cache entry, even
        // if the field is replaced meanwhile. With nothing cached both are null.
        var cached = _chartSnapshotCache;
        return new UiStateResponse { Snapshot = cached?.Snapshot, CachedAtUtc = cached?.CachedAt };
    }

    private void EnsureEnabled()
    {
        // Only an explicit false turns control off; a null Ui section leaves it enabled.
        if (_config.Value.Ui is { RemoteControlEnabled: false })
            throw new UiControlDisabledException();
    }

    /// <summary>The catalog is built on first use, so a failing build is retried by the next call.</summary>
    private Dictionary<string, UiCommandDescriptor> Descriptors()
    {
        // The emptiness check and the registration run under one lock, so two first callers cannot
        // both register. The filled dictionary is then read without the lock.
        lock (_descriptors)
        {
            if (_descriptors.Count == 0)
                RegisterCommands();
        }
        return _descriptors;
    }

    /// <summary>
    /// Targets and parameters both come from Localization.Messages. The first target, which
    /// InvokeAsync uses when none is given, is read from the same entry as the first parameter's
    /// default. Arguments go through NormalizeSimple.
    /// </summary>
    private UiCommandDescriptor CreateSimpleCommand(string name, string description) => new(
        name,
        description,
        new[] { Localization.Messages.BPc(), Localization.Messages.BPD() },
        [
            new UiCommandParameterDto { Name = Localization.Messages.aou(), Type = Localization.Messages.Bl(), Description = Localization.Messages.BPp(), Default = Localization.Messages.BPc() },
            new UiCommandParameterDto { Name = Localization.Messages.BPQ(), Type = Localization.Messages.BM(), Description = Localization.Messages.BPq(), Default = Localization.Messages.NU() }
        ],
        NormalizeSimple);

    /// <summary>The two commands the UI routes name: the live logs and a catalogued command run by id or route.</summary>
    private void RegisterRemainingCommands()
    {
        // Every parameter is optional. The limit and offset defaults are text, so a left-out limit
        // is filled in as the JSON string "100" rather than a number.
        var logs = new UiCommandDescriptor("logs.list", "Lists live backend, desktop and UI log lines.", new[] { desktopWindow },
        [
            new UiCommandParameterDto { Name = "source", Type = "string", Description = "Log source." },
            new UiCommandParameterDto { Name = "level", Type = "string", Description = "Lowest level." },
            new UiCommandParameterDto { Name = "token", Type = "string", Description = "Text the line contains." },
            new UiCommandParameterDto { Name = "category", Type = "string", Description = "Log category." },
            new UiCommandParameterDto { Name = "limit", Type = "number", Description = "Page size.", Default = "100" },
            new UiCommandParameterDto { Name = "offset", Type = "number", Description = "Lines skipped.", Default = "0" }
        ], NormalizeArguments);
        var invokeCatalog = new UiCommandDescriptor("commands.invokeCatalog", "Runs a command of the mounted UI catalog by id or route.", new[] { desktopWindow },
        [
            new UiCommandParameterDto { Name = "commandId", Type = "string", Description = "Catalog command id." },
            new UiCommandParameterDto { Name = "route", Type = "string", Description = "Route the command is scoped to." },
            new UiCommandParameterDto { Name = "args", Type = "object", Description = "Command arguments." }
        ], NormalizeArguments);
        // Stored by name, so registering a name twice keeps the later descriptor.
        _descriptors[logs.Name] = logs;
        _descriptors[invokeCatalog.Name] = invokeCatalog;
    }

    /// <summary>
    /// Null arguments are dropped, each left-out parameter takes its default, and a missing
    /// required parameter is refused.
    /// </summary>
    private static JsonObject NormalizeArguments(UiCommandDescriptor descriptor, JsonObject args)
    {
        // Keys are copied to a list first because removing from a JsonObject while enumerating it
        // throws. An explicit null therefore counts as left out.
        foreach (var key in args.Where(pair => pair.Value is null).Select(pair => pair.Key).ToList())
            args.Remove(key);
        // Parameters are handled in declared order, so the error names the first missing required
        // one. Example for logs.list with {"level":null,"limit":20}: level is dropped, limit stays
        // 20 and offset becomes "0". Source, token and category stay absent because they have no
        // default.
        foreach (var parameter in descriptor.Parameters)
        {
            if (args.ContainsKey(parameter.Name))
                continue;
            if (parameter.Required)
                throw new ArgumentException($"Parameter '{parameter.Name}' is required by UI command '{descriptor.Name}'.");
            if (parameter.Default is not null)
                args[parameter.Name] = parameter.Default;
        }
        return args;
    }

    /// <summary>
    /// Each of these normalizers behaves exactly like NormalizeArguments and is a separately named
    /// normalizer a descriptor can take.
    /// </summary>
    private JsonObject NormalizeMain(UiCommandDescriptor descriptor, JsonObject args) => NormalizeArguments(descriptor, args);
    private JsonObject NormalizeFirstElement(UiCommandDescriptor descriptor, JsonObject args) => NormalizeArguments(descriptor, args);
    private JsonObject NormalizeSecondElement(UiCommandDescriptor descriptor, JsonObject args) => NormalizeArguments(descriptor, args);
    private JsonObject NormalizeThirdElement(UiCommandDescriptor descriptor, JsonObject args) => NormalizeArguments(descriptor, args);
    private JsonObject NormalizeFourthElement(UiCommandDescriptor descriptor, JsonObject args) => NormalizeArguments(descriptor, args);
    private JsonObject NormalizeFifthElement(UiCommandDescriptor descriptor, JsonObject args) => NormalizeArguments(descriptor, args);
    private JsonObject NormalizeSixthElement(UiCommandDescriptor descriptor, JsonObject args) => NormalizeArguments(descriptor, args);
    private JsonObject NormalizePayload(UiCommandDescriptor descriptor, JsonObject args) => NormalizeArguments(descriptor, args);
    private JsonObject NormalizeDerivedPayload(UiCommandDescriptor descriptor, JsonObject args) => NormalizeArguments(descriptor, args);
    private JsonObject NormalizeDesktopQuery(UiCommandDescriptor descriptor, JsonObject args) => NormalizeArguments(descriptor, args);
    private JsonObject NormalizeDesktopAction(UiCommandDescriptor descriptor, JsonObject args) => NormalizeArguments(descriptor, args);
    private JsonObject NormalizeSimple(UiCommandDescriptor descriptor, JsonObject args) => NormalizeArguments(descriptor, args);
    private JsonObject NormalizeExtended(UiCommandDescriptor descriptor, JsonObject args) => NormalizeArguments(descriptor, args);
    private JsonObject NormalizeDesktopInput(UiCommandDescriptor descriptor, JsonObject args) => NormalizeArguments(descriptor, args);
    private JsonObject NormalizeDesktopList(UiCommandDescriptor descriptor, JsonObject args) => NormalizeArguments(descriptor, args);
    private JsonObject NormalizeFirstDesktopTarget(UiCommandDescriptor descriptor, JsonObject args) => NormalizeArguments(descriptor, args);
    private JsonObject NormalizeSecondDesktopTarget(UiCommandDescriptor descriptor, JsonObject args) => NormalizeArguments(descriptor, args);

    /// <summary>The listed command's required value must be one of ListedValues.</summary>
    private JsonObject NormalizeListed(UiCommandDescriptor descriptor, JsonObject args)
    {
        // Defaults are filled first, so a default value is checked like a given one.
        args = NormalizeArguments(descriptor, args);
        // First throws InvalidOperationException when the descriptor has no required parameter.
        var required = descriptor.Parameters.First(parameter => parameter.Required).Name;
        // For a JSON string this is the bare text, which is compared below without case.
        var value = args[required]?.ToString();
        if (!ListedValues.Contains(value, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException($"Parameter '{required}' must be one of {string.Join(", ", ListedValues)}.");
        return args;
    }
}
