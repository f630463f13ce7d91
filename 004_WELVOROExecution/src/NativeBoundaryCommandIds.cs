
/*
 * Defines the hello, health and shutdown command names as string constants.
 */
namespace WELVORO.Execution;

public static class NativeBoundaryCommandIds
{
    public const string Hello = "hello";
    public const string Health = "health";
    public const string Shutdown = "shutdown";
}
