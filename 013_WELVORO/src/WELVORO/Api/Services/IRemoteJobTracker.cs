namespace WELVORO.Api.Services;

/// <summary>The tracker of jobs handed to remote workers, as the batch optimizer reads it.</summary>
public interface IRemoteJobTracker
{
    RemoteJobInfo? GetJobInfo(string localJobId);
}
