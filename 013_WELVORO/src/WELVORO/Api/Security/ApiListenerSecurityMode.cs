namespace WELVORO.Api.Security;

/// <summary>How the API listener is exposed: loopback only, plain HTTP on one host, or TLS with a bearer token.</summary>
public enum ApiListenerSecurityMode
{
    LoopbackOnly,
    ExternalHttp,
    TlsBearer
}
