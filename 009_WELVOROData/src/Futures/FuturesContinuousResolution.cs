namespace WELVORO.Data.Futures;

/// <summary>Represents FuturesContinuousResolution.</summary>
public enum FuturesContinuousResolution
{
    /// <summary>Minute-resolution continuous series.</summary>
    Minute,
    /// <summary>Daily-resolution continuous series.</summary>
    Daily
}
