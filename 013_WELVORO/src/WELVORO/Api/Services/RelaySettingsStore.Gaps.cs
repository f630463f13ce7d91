using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

public sealed partial class RelaySettingsStore
{
    private readonly object _gate = new();

    private string SettingsPath => _filePath;

    /// <summary>The overrides file sits in the customer data root given, else in the configured data folder.</summary>
    private static string ResolveSettingsPath(WelvoroConfiguration config, string? customerDataRootOverride)
    {
        var root = string.IsNullOrWhiteSpace(customerDataRootOverride)
            ? config.DataFolder ?? AppContext.BaseDirectory
            : customerDataRootOverride.Trim();
        return Path.Combine(Path.GetFullPath(root), FileName);
    }
}
