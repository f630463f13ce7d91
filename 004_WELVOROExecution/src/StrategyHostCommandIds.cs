/*
 * Defines the same three command strings, with identical values, for the strategy host.
 */
namespace WELVORO.Execution;

public static class StrategyHostCommandIds
{
    public const string Hello = "hello";
    public const string Health = "health";
    public const string Shutdown = "shutdown";
}
