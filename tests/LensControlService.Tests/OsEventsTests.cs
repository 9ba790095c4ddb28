using System.Diagnostics;
using LensControlService.Events;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SessionEventMonitor.Interfaces;
using WindowsHosts;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// The OS's events as the start joins them: the session window (019) of the Windows branch on its
/// stand-in, and the network (035) for real, in a network namespace of its own.
/// </summary>
[Collection("PolyBus stand-in")]
public class OsEventsTests
{
    [Fact]
    public async Task SessionChangesReachTheBusUnderBothNames()
    {
        var window = new SessionWindowHost();
        using var host = new HostBuilder().ConfigureServices(services => services.UseEvents().UseWindowsSessionEvents()
            .AddSingleton<ISessionWindow>(window)).Build();
        var events = new RecordedEvents(host.Services.GetRequiredService<IBus>(), typeof(SessionEvent));
        using var stop = new CancellationTokenSource();
        events.Start(stop.Token);
        await host.StartAsync();
        // The service opens the window as it starts to run, after the host's start.
        Assert.True(SpinWait.SpinUntil(() => window.Open, TimeSpan.FromSeconds(15)));

        window.Lock();
        Assert.Equal(SessionEventType.SessionLock, events.Next<SessionEvent>().SessionEventType);
        window.Unlock();
        Assert.Equal(SessionEventType.Unlock, events.Next<SessionEvent>().SessionEventType);
        window.Logoff();
        Assert.Equal(SessionEventType.SessionLogout, events.Next<SessionEvent>().SessionEventType);
        window.Logon();
        Assert.Equal(SessionEventType.Login, events.Next<SessionEvent>().SessionEventType);
        await host.StopAsync();
        stop.Cancel();
    }

    [Fact]
    public async Task ALinkComingUpReconnectsTheHubAndCollectsThePublicIpAgain()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        // Only the loopback is up in the new namespace, until the test adds a veth pair.
        var startInfo = new ProcessStartInfo("unshare", ["-rn", "sh", "-c", "ip link set lo up; ./LensControlService & while read command; do eval \"$command\"; done; kill -KILL $!"])
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        startInfo.Environment["Constants__ProgramDataPath"] = directory;
        startInfo.Environment["Constants__ServiceProgramDataPath"] = Path.Combine(directory, "data");
        startInfo.Environment["Constants__ServiceLogsProgramDataPath"] = Path.Combine(directory, "logs");
        startInfo.Environment["Lens__GraphQlRetryWindowInHours"] = "0.0003";
        // The bus's own log (Verbose) shows what is published.
        startInfo.Environment["Serilog__MinimumLevel__Default"] = "Verbose";
        using var service = Process.Start(startInfo)!;
        try
        {
            await ReadUntil(service, "Application started");
            service.StandardInput.WriteLine("ip link add v0 type veth peer name v1 && ip link set v0 up && ip link set v1 up");
            await ReadUntil(service, "Reconnecting to IoT Hub after network availability change", "[SystemInformationBackgroundService] -> PublicIpAddressCollected");
        }
        finally
        {
            service.StandardInput.Close();
            if (!service.WaitForExit(TimeSpan.FromSeconds(30)))
                service.Kill(true);
        }
    }

    /// <summary>
    /// Reads the service's output until each text has stood in a line read by this call.
    /// </summary>
    private static async Task ReadUntil(Process service, params string[] texts)
    {
        var lines = new List<string>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (!texts.All(text => lines.Any(line => line.Contains(text))))
        {
            var line = await service.StandardOutput.ReadLineAsync(timeout.Token);
            Assert.True(line != null, "no " + string.Join(", ", texts.Where(text => !lines.Any(l => l.Contains(text)))));
            lines.Add(line);
        }
    }
}
