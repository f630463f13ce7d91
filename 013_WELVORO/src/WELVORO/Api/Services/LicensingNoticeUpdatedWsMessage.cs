namespace WELVORO.Api.Services;

/// <summary>Tells clients that the licensing notices changed, so they reload them.</summary>
public sealed class LicensingNoticeUpdatedWsMessage
{
    public string Type => "licensingNoticeUpdated";
}
