namespace WELVORO.Licensing.Client;

/// <summary>
/// The licensing client's built-in defaults. No licence server address is built in: as with a
/// blank Licensing:ServerUrl, there is none until the settings name one.
/// </summary>
public static class LicensingDefaults
{
    public const string LicensingAuthorityBaseUrl = "";
}
