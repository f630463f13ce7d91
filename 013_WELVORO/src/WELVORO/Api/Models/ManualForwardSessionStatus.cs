/*
 * Names the six status strings a manual forward session can take, as constants so callers compare
 * against one spelling.
 */
namespace WELVORO.Api.Models;

public static class ManualForwardSessionStatus
{
    public const string Configuring = "Configuring";
    public const string Paused = "Paused";
    public const string Running = "Running";
    public const string Completed = "Completed";
    public const string Stopped = "Stopped";
    public const string Failed = "Failed";
}
