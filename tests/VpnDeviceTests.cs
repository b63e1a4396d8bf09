/*
 * Checks that VpnDevice is ready only for the exact, case-sensitive status "ready" with Revoked
 * false, and that DisplayName appends a label after an em dash. Revoked overrides ready, and an
 * unknown or null status reads as still being set up.
 */
using Privotro.Win32;
using Xunit;

namespace Privotro.Tests;

public class VpnDeviceTests
{
    [Theory]
    [InlineData("ready", false, true, "готово")]
    [InlineData("ready", true, false, "отключено")]
    [InlineData("expired", false, false, "подписка закончилась")]
    [InlineData("revoked", false, false, "отключено")]
    [InlineData("Ready", false, false, "настраивается")]
    [InlineData(null, false, false, "настраивается")]
    public void ReadyOnlyWhenReadyAndNotRevoked(string? status, bool revoked, bool ready, string label)
    {
        var device = new VpnDevice { Name = "Windows x64", Status = status, Revoked = revoked };
        Assert.Equal(ready, device.IsReady);
        Assert.Equal($"Windows x64 — {label}", device.DisplayName);
    }
}
