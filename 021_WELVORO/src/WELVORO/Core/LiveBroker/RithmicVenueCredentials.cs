namespace WELVORO.Core.LiveBroker;

/// <summary>What a Rithmic system name says about the venue.</summary>
public static class RithmicVenueCredentials
{
    /// <summary>
    /// A test system is a demo venue: its name contains "Test" in any case, as the configuration's
    /// default "Rithmic Test" does.
    /// </summary>
    public static bool IsDemoSystem(string? systemName)
        => systemName?.Contains("Test", StringComparison.OrdinalIgnoreCase) == true;
}
