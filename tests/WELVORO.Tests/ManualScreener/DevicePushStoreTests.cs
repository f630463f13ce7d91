/*
 * Checks that the device push store keeps one registration per token and keeps it on disk.
 * Registering a known token under another device id moves the token to that device, a new store
 * over the same file restores the same set, and removing a token is written to the file as well.
 */
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Services.DevicePush;
using Xunit;

namespace WELVORO.Tests.ManualScreener;

public class DevicePushStoreTests
{
    private static DevicePushRegistration Registration(string deviceId, string token) =>
        new() { DeviceId = deviceId, Platform = "ios", Token = token };

    [Fact]
    public void ATokenReRegisteredUnderAnotherDeviceMovesThereAndTheRegistrySurvivesARestart()
    {
        var folder = Directory.CreateTempSubdirectory("device-push-").FullName;
        try
        {
            var path = Path.Combine(folder, "registrations.json");
            var store = new DevicePushStore(NullLogger<DevicePushStore>.Instance, path);
            store.Put(Registration("phone", "tok-1"));
            store.Put(Registration("tablet", "tok-2"));
            // The token is trimmed before matching, so this replaces the phone's registration
            // rather than adding a third one.
            store.Put(Registration("new-phone", " tok-1 "));

            // A new store over the same file acts as a restart.
            var reloaded = new DevicePushStore(NullLogger<DevicePushStore>.Instance, path);
            // Order() sorts the ids, so the check does not depend on the stored order.
            Assert.Equal(["new-phone", "tablet"], reloaded.List().Select(r => r.DeviceId).Order());

            reloaded.RemoveToken("tok-2");
            // Yet another store over the file confirms the removal was written.
            Assert.Equal(["new-phone"], new DevicePushStore(NullLogger<DevicePushStore>.Instance, path).List().Select(r => r.DeviceId));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
