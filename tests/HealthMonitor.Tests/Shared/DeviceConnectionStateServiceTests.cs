/*
 * Checks how the connection state service keeps a health check time and a last online time per
 * device through online and offline updates, and how stale cleanup drops them.
 */
using Meltalix.Shared.Data.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace HealthMonitor.Tests.Shared;

public class DeviceConnectionStateServiceTests
{
    [Fact]
    public void Timestamps_FollowConnectAndDisconnect()
    {
        var service = new DeviceConnectionStateService(NullLogger<DeviceConnectionStateService>.Instance);
        Assert.Null(service.GetTimestamps("cam"));

        var first = service.UpdateAndGetTimestamps("cam", true);
        Assert.NotNull(first.HealthCheckTime);
        Assert.Null(first.LastOnlineTime);

        // A drop keeps the earlier health check time and stamps LastOnlineTime.
        service.UpdateStates(new[] { ("cam", false) });
        var dropped = service.GetTimestamps("cam");
        Assert.Equal(first.HealthCheckTime, dropped.HealthCheckTime);
        Assert.NotNull(dropped.LastOnlineTime);

        // Coming back moves HealthCheckTime forward while LastOnlineTime keeps the time of the
        // drop.
        var back = service.UpdateAndGetTimestamps("cam", true);
        Assert.True(back.HealthCheckTime > first.HealthCheckTime);
        Assert.Equal(dropped.LastOnlineTime, back.LastOnlineTime);

        // A device first seen offline gets a LastOnlineTime but no HealthCheckTime.
        var offline = service.UpdateAndGetTimestamps("other", false);
        Assert.Null(offline.HealthCheckTime);
        Assert.NotNull(offline.LastOnlineTime);

        // A negative age makes both tracked devices, cam and other, count as stale, so two are
        // removed.
        Assert.Equal(2, service.CleanupStaleDevices(TimeSpan.FromSeconds(-1)));
        Assert.Null(service.GetTimestamps("cam"));
    }
}
