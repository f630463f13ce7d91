using WELVORO.Core.Configuration;

namespace WELVORO.Api.Mcp;

public sealed partial class McpServerControlService
{
    private readonly object syncRoot = new();

    public McpServerControlService(
        McpServerSettingsStore settingsStore,
        McpConnectionTracker connectionTracker,
        McpToolCatalog toolCatalog,
        McpClientSnippetBuilder snippetBuilder,
        WelvoroConfiguration configuration)
    {
        this.settingsStore = settingsStore;
        this.connectionTracker = connectionTracker;
        this.toolCatalog = toolCatalog;
        this.snippetBuilder = snippetBuilder;
        this.configuration = configuration;
        runtimeSettings = settingsStore.Load();
    }
}
