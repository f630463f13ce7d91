/*
 * Alert severities, valued 0 to 4 from Debug up to Fatal, so numeric comparison follows severity.
 */
namespace welvoro.model.com.io.enums
{
    public enum AlertSeverityEnum {Debug, Info, Warning, Error, Fatal};
}
