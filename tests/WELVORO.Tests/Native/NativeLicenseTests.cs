/*
 * Checks that license validation fails without a proof that verifies, and that the machine
 * fingerprint comes from an identity file that can be redirected through an environment variable.
 */
using WELVORO.Engine.Native;
using Xunit;

namespace WELVORO.Tests.Native;

public class NativeLicenseTests
{
    [Fact]
    public void ValidationRefusesWithoutAVerifiableProofAndIgnoresDeveloperOverride()
    {
        // The developer override flag gives no entitlement when no proof is supplied, and the
        // error code tells missing apart from invalid.
        var missing = NativeEngine.ValidateLicense(new NativeLicenseValidationRequest { ValidationTimeUtc = DateTime.UtcNow, DeveloperOverride = true });
        Assert.False(missing.IsValid || missing.HasEntitlement || missing.DeveloperOverrideActive);
        Assert.Equal("license_missing", missing.ErrorCode);

        // A well-formed proof whose signature does not verify gives license_invalid and not
        // license_missing.
        var forged = NativeEngine.ValidateLicense(new NativeLicenseValidationRequest
        {
            ValidationTimeUtc = DateTime.UtcNow,
            NativeProofAlgorithm = "Ed25519",
            NativeProofKeyId = "any",
            NativeProofPayloadBase64 = Convert.ToBase64String("{\"edition\":\"pro\"}"u8.ToArray()),
            NativeProofSignatureBase64 = Convert.ToBase64String(new byte[64]),
        });
        Assert.False(forged.IsValid || forged.HasEntitlement);
        Assert.Equal("license_invalid", forged.ErrorCode);
    }

    [Fact]
    public void FingerprintHashesTheMachineIdentity()
    {
        var identity = Path.GetTempFileName();
        try
        {
            File.WriteAllText(identity, "abc\n");
            // The environment variable points the fingerprint at the temporary file, so the pinned
            // digest depends only on its content.
            Environment.SetEnvironmentVariable("WELVORO_NATIVE_LINUX_IDENTITY_FILE", identity);
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", NativeEngine.GetMachineFingerprint().MachineGuidHash);
        }
        finally
        {
            // Clearing the variable in finally keeps later fingerprint calls on the machine's own
            // identity.
            Environment.SetEnvironmentVariable("WELVORO_NATIVE_LINUX_IDENTITY_FILE", null);
            File.Delete(identity);
        }
        // Without the override only the format is checked: 64 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{64}$", NativeEngine.GetMachineFingerprint().MachineGuidHash);
        Assert.False(NativeEngine.GetBuildIdentity().DllSignatureValid);
    }
}
