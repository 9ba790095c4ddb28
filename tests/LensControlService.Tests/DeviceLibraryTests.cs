/*
 * Checks the notification debouncer made from named options. The first occurrence of a key passes,
 * an equal key inside the interval is held back, a different key passes, and an interval of zero
 * lets every key through.
 */
using LensControlService.DeviceLibraries;
using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// The rules of the device library that its jobs (DeviceJobsTests) rest on.
/// </summary>
public class DeviceLibraryTests
{
    [Fact]
    public void EqualNotificationsAreHeldBackWithinTheDebounceInterval()
    {
        // Two named option sets in one provider; Create picks one by its name.
        var options = new ServiceCollection()
            .Configure<NotificationDebouncerSettings>("short", o => o.DebounceIntervalMilliseconds = 200)
            .Configure<NotificationDebouncerSettings>("off", o => o.DebounceIntervalMilliseconds = 0)
            .BuildServiceProvider().GetRequiredService<IOptionsMonitor<NotificationDebouncerSettings>>();
        var factory = new LibraryNotificationDebouncerFactory(options);
        var debouncer = factory.Create<(string, Setting)>("short");
        var setting = new Setting { Name = "ANC Mode", Value = "Off" };

        Assert.True(debouncer.ShouldBeProcessed(("a", setting)));
        // with { } makes a separate but equal copy, so it is held back by value equality. Trace:
        // "a" passes at 0 ms, its copy is blocked, "b" passes, and "a" passes again after 250 ms,
        // which is past 200 ms.
        Assert.False(debouncer.ShouldBeProcessed(("a", setting with { })));
        Assert.True(debouncer.ShouldBeProcessed(("b", setting)));
        Thread.Sleep(250);
        Assert.True(debouncer.ShouldBeProcessed(("a", setting)));

        var off = factory.Create<string>("off");
        Assert.True(off.ShouldBeProcessed("x") && off.ShouldBeProcessed("x"));
    }
}
