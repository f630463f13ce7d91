namespace WELVORO.Platform.Contracts.V1.Common;

/// <summary>The string values of the version 1 contracts.</summary>
public static class V1Strings
{
    /// <summary>The terminal states of a walk-forward batch, named as the walk-forward job states.</summary>
    public static class WalkForwardBatchStatus
    {
        public const string Completed = "Completed";
        public const string Failed = "Failed";
        public const string Cancelled = "Cancelled";
    }
}
