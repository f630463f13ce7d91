/*
 * Logging defaults: Information level, console and file output on, in a logs folder.
 */
namespace WELVORO.Core.Configuration;

public sealed class LoggingConfiguration
{
    public string Level { get; set; } = "Information";

    public bool EnableConsole { get; set; } = true;

    public bool EnableFile { get; set; } = true;

    public string LogFolder { get; set; } = "logs";
}
