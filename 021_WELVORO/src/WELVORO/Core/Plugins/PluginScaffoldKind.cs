/*
 * Plugin scaffold kinds: algorithm, indicator, or both together.
 */
namespace WELVORO.Core.Plugins;

public enum PluginScaffoldKind
{
    Algorithm,
    Indicator,
    Both
}
