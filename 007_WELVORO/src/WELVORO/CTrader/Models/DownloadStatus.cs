/*
 * Lifecycle states of a download, including a paused state besides terminal ones.
 */
namespace WELVORO.CTrader.Models;

public enum DownloadStatus
{
    NotStarted,
    InProgress,
    Completed,
    Failed,
    Paused
}
