/*
 * Starts the built LensControlService executable as a child process, with its program data,
 * service data and log paths moved into a fresh temporary directory. It waits for the host's start
 * line on standard output and sends SIGTERM through kill. It then checks the graceful exit code
 * and that the single log file holds both the start line and the stop line.
 */
using System.Diagnostics;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// The service loads the stand-in device library, whose control file the device tests share.
/// </summary>
[Collection("PolyBus stand-in")]
public class ServiceStartTests
{
    [Fact]
    public async Task ServiceStartsLogsAndStopsCleanlyOnTerminate()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LensControlService")) { RedirectStandardOutput = true };
        startInfo.Environment["Constants__ProgramDataPath"] = directory;
        startInfo.Environment["Constants__ServiceProgramDataPath"] = Path.Combine(directory, "data");
        startInfo.Environment["Constants__ServiceLogsProgramDataPath"] = Path.Combine(directory, "logs");
        // No cloud here: 024's public IP lookup, which the stop waits for, gives up after a second.
        startInfo.Environment["Lens__GraphQlRetryWindowInHours"] = "0.0003";
        using var service = Process.Start(startInfo)!;
        try
        {
            string? line;
            // Each read is limited to 30 seconds. The loop ends on the start line or at the end of
            // output; at the end of output line is null and the assertion below fails.
            while ((line = await service.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30))) != null
                   && !line.Contains("Application started"))
            {
            }

            Assert.NotNull(line);
            Process.Start("kill", $"-TERM {service.Id}")!.WaitForExit();
            // Standard output is drained before waiting for exit, because an unread redirected
            // pipe can fill up and block the service while it shuts down.
            await service.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(30));
            await service.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));

            Assert.Equal(ExitCodes.ShutdownGracefully, service.ExitCode);
            var log = File.ReadAllText(Directory.GetFiles(Path.Combine(directory, "logs"), "*.log").Single());
            Assert.Contains("Starting LensService.exe", log);
            Assert.Contains("Stopped LensService.exe", log);
        }
        finally
        {
            // Only reached with the service still running when an assertion or timeout ended the
            // test early; Kill(true) takes its whole process tree.
            if (!service.HasExited)
                service.Kill(true);
        }
    }
}
