namespace WELVORO.Api.Services;

/// <summary>A manual-forward request the session refuses, with the error code the API answers with.</summary>
public sealed class ManualForwardRequestException(string message, string errorCode) : InvalidOperationException(message)
{
    public string ErrorCode { get; } = errorCode;
}
