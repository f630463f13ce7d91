using System.Text;
using WELVORO.Licensing.Client;
using Xunit;

namespace WELVORO.Tests.Licensing;

public class LicenseSigningTests
{
    /// <summary>
    /// The check that a signed licence envelope goes through: a payload changed after signing,
    /// by one bit, no longer verifies, for both signing algorithms.
    /// </summary>
    [Theory]
    [InlineData(LicenseSigning.Ed25519Algorithm)]
    [InlineData(LicenseSigning.RsaSha256Algorithm)]
    public void TamperedEnvelopePayloadIsRejected(string algorithm)
    {
        var (privateKey, publicKey) = LicenseSigning.GenerateKeyPair(algorithm);
        byte[] payload = Encoding.UTF8.GetBytes("{\"licenseId\":\"lic-1\",\"installationId\":\"inst-1\",\"expiresAtUtc\":\"2030-01-01T00:00:00Z\"}");
        byte[] signature = LicenseSigning.SignData(algorithm, privateKey, payload);
        Assert.True(LicenseSigning.VerifyData(algorithm, publicKey, payload, signature));

        payload[^4] ^= 1;

        Assert.False(LicenseSigning.VerifyData(algorithm, publicKey, payload, signature));
    }
}
