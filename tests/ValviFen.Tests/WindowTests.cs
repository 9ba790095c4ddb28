/*
 * Runs the published ValviFen.exe as a separate process against the service's socket server hosted
 * in the test, and checks how the window registers and how it ends. ServiceSocket builds the
 * service's host on a temporary data path and records the ClientRegistered events from its bus.
 * Its StartAsync returns once the server has written its port file there. Window starts the
 * executable with that data path in its environment and collects its output lines, which the tests
 * poll with a 15 second limit. The second test has no service and writes the port of a listener
 * that never answers.
 */
extern alias Service;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LensControlService;
using LensControlService.Database;
using LensControlService.Events;
using LensControlService.Interfaces.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Service::LensControlService;
using Service::LensControlService.Interfaces.Version;
using Service::LensControlService.Utilities.ConfigurationOptions;
using Xunit;

namespace ValviFen.Tests;

/// <summary>
/// The service's socket server as the service's start composes it, on a data path of its own,
/// with the ClientRegistered events its bus sees.
/// </summary>
public sealed class ServiceSocket : IAsyncDisposable
{
    /// <summary>
    /// Each instance gets a fresh temporary folder, so one test's port file and database don't
    /// reach another.
    /// </summary>
    public string DataPath { get; } = Directory.CreateTempSubdirectory().FullName;
    private readonly List<ClientRegistered> registered = [];
    private readonly CancellationTokenSource stop = new();
    private readonly IHost host;
    private bool stopped;

    public ServiceSocket()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            { "Constants:ServiceProgramDataPath", DataPath },
        }).Build();
        host = new HostBuilder().ConfigureServices(services => services.AddLogging()
            .AddSingleton<ILensControlServiceVersion, LensControlServiceVersion>()
            .UseConstantsOptions(configuration).UseEvents().UseProgramDataDatabase()
            .UseLensServiceApiSocketServer()).Build();
        // The handler runs on the bus's side while WaitForClient reads the list, hence the lock in
        // both places.
        var bus = host.Services.GetRequiredService<IBus>().Subscribe("test").RegisterBlocking<ClientRegistered>(e =>
        {
            lock (registered)
                registered.Add(e);
        });
        // Event delivery runs in the background until StopAsync cancels the token.
        _ = bus.WaitForEventsAsync(stop.Token);
    }

    public async Task<ServiceSocket> StartAsync()
    {
        await host.StartAsync();
        // The server saves its port once it runs, after the host has started it.
        while (!File.Exists(Path.Combine(DataPath, "SocketPortNumber")))
            await Task.Delay(50);
        return this;
    }

    public void WaitForClient(string name) => Window.WaitFor(() =>
    {
        lock (registered)
            return registered.Any(e => e.Name == name);
    }, "no ClientRegistered " + name);

    public async Task StopAsync()
    {
        // The flag makes DisposeAsync skip the stop after a test has already called StopAsync
        // itself, so the host is stopped only once.
        stopped = true;
        stop.Cancel();
        await host.StopAsync();
        host.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        if (!stopped)
            await StopAsync();
    }
}

/// <summary>
/// ValviFen.exe, published, started as the service starts it, with its log lines.
/// </summary>
public sealed class Window : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    private readonly Process process;
    private readonly List<string> lines = [];

    public Window(string dataPath, string[] arguments, Dictionary<string, string>? environment = null)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ValviFen", "ValviFen.exe"), arguments)
            { RedirectStandardOutput = true, RedirectStandardError = true };
        // The double underscore is the environment form of Constants:ServiceProgramDataPath, so
        // the window reads the same data path as the service.
        startInfo.Environment["Constants__ServiceProgramDataPath"] = dataPath;
        foreach (var (name, value) in environment ?? [])
            startInfo.Environment[name] = value;
        process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => Add(e.Data);
        process.ErrorDataReceived += (_, e) => Add(e.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>
    /// Returns a copy taken under the lock, since the output handlers keep adding lines from other
    /// threads.
    /// </summary>
    public string[] Lines { get { lock (lines) return [.. lines]; } }

    private void Add(string? line)
    {
        // A null line marks the end of a redirected stream, not a log line.
        if (line != null)
            lock (lines)
                lines.Add(line);
    }

    /// <summary>
    /// Spins until the condition holds or 15 seconds pass, then fails the test with the given text.
    /// </summary>
    public static void WaitFor(Func<bool> condition, string what) => Assert.True(SpinWait.SpinUntil(condition, Wait), what);

    public string WaitForLine(string text)
    {
        WaitFor(() => Lines.Any(l => l.Contains(text)), "no line " + text);
        return Lines.First(l => l.Contains(text));
    }

    public async Task<int> ExitCodeAsync()
    {
        // Throws a TimeoutException if the process has not exited within 10 seconds.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
        return process.ExitCode;
    }

    public void Dispose()
    {
        // Kills a window that is still running after a failed assertion, so no process outlives
        // the test.
        if (!process.HasExited)
            process.Kill();
        process.Dispose();
    }
}

public class WindowTests
{
    private static readonly string[] Device = ["dd:ee:ff:12:34:01", "44072", "170"];

    [Fact]
    public async Task TheWindowRegistersWithTheServiceAndEndsWithExitCodeZeroWhenTheServiceStops()
    {
        await using var service = await new ServiceSocket().StartAsync();
        using var window = new Window(service.DataPath, Device);

        // The expected name joins ValviFen with the first two entries of Device, using
        // underscores.
        service.WaitForClient("ValviFen_dd:ee:ff:12:34:01_44072");
        window.WaitForLine("App Registered Successfully");
        // The window is up once its web host listens; the service goes after that.
        var url = window.WaitForLine("Now listening on: ").Split("Now listening on: ")[1].Trim();
        // The pages run live, not in a plain request's answer, which the failed page's countdown
        // would hold and turn into a redirect.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(url + "/FailedPairing/true")).StatusCode);
        await service.StopAsync();

        // Losing the service connection counts as a normal end, so the window must exit with code
        // zero.
        Assert.Equal(0, await window.ExitCodeAsync());
        Assert.Contains(window.Lines, l => l.Contains("Connection to LCS lost"));
    }

    [Fact]
    public async Task AWindowTheServiceDoesNotRegisterInTimeEnds()
    {
        var dataPath = Directory.CreateTempSubdirectory().FullName;
        // Port 0 lets the system pick a free port. The listener sends nothing, so the window
        // reaches a port that never registers it.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            // Saves the listener's port under the key that ServiceSocket waits for, which is where
            // the window looks for the service.
            new ProgramDataDatabase(NullLogger<ProgramDataDatabase>.Instance, Options.Create(new ConstantsOptions { ServiceProgramDataPath = dataPath }))
                .Save("SocketPortNumber", ((IPEndPoint)silent.LocalEndpoint).Port.ToString());
            // A two second registration limit keeps the window's exit well inside the 10 second
            // wait.
            using var window = new Window(dataPath, Device, new() { ["timeForAppToRegisterInSeconds"] = "2" });

            Assert.Equal(0, await window.ExitCodeAsync());
            Assert.Contains(window.Lines, l => l.Contains("Application cannot register"));
        }
        finally
        {
            silent.Stop();
        }
    }
}
