using System.Diagnostics;
using Xunit;

namespace ProcessWatchdog.Tests;

/// <summary>
/// Runs the watchdog from its start, in the session of the tests (it refuses session 0, so the
/// README's test command runs them under setsid).
/// </summary>
public class WatchdogTests
{
    private static Process StartWatchdog(params string[] arguments)
    {
        return Process.Start(Path.Combine(AppContext.BaseDirectory, "ProcessWatchdog"), arguments);
    }

    private static string WriteProgram(string directory, string name)
    {
        var programPath = Path.Combine(directory, name);
        File.WriteAllText(programPath, $"#!/bin/sh\necho started >> '{directory}/starts'\nsleep 1\n");
        File.SetUnixFileMode(programPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return programPath;
    }

    /// <summary>
    /// Waits until the program has been started the given number of times.
    /// </summary>
    private static async Task<bool> WaitForStartsAsync(string directory, int count)
    {
        var starts = Path.Combine(directory, "starts");
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < deadline && (!File.Exists(starts) || File.ReadAllLines(starts).Length < count))
            await Task.Delay(100);
        return File.Exists(starts) && File.ReadAllLines(starts).Length >= count;
    }

    [Fact]
    public async Task RestartsTheProgramAfterItExits()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var programPath = WriteProgram(directory, "restarted-program");
        using var watchdog = StartWatchdog(programPath);
        try
        {
            Assert.True(await WaitForStartsAsync(directory, 2));
            Assert.False(watchdog.HasExited);

            // The program file is briefly away three times, two or three checks each time: the
            // watchdog counts only the checks in a row, so it goes on restarting the program.
            for (var away = 1; away <= 3; away++)
            {
                File.Move(programPath, programPath + ".away");
                var starts = File.ReadAllLines(Path.Combine(directory, "starts")).Length;
                await Task.Delay(TimeSpan.FromSeconds(3.5));
                File.Move(programPath + ".away", programPath);
                Assert.True(await WaitForStartsAsync(directory, starts + 1));
            }
            Assert.False(watchdog.HasExited);
        }
        finally
        {
            watchdog.Kill(true);
        }
    }

    [Fact]
    public async Task RefusesASecondWatchdogForTheSameProgramName()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var programPath = WriteProgram(directory, "watched-once");
        using var first = StartWatchdog(programPath);
        try
        {
            Assert.True(await WaitForStartsAsync(directory, 1));

            using var second = StartWatchdog(programPath);
            var exited = second.WaitForExit(TimeSpan.FromSeconds(30));
            if (!exited)
                second.Kill(true);

            Assert.True(exited);
            Assert.Equal(unchecked((byte)-5), second.ExitCode);
        }
        finally
        {
            first.Kill(true);
        }
    }

    [Fact]
    public async Task ExitsWithErrorCodesWhenThePathIsMissingOrWrong()
    {
        using var withoutArgument = StartWatchdog();
        using var withMissingPath = StartWatchdog("/nonexistent/missing-program");
        await Task.WhenAll(withoutArgument.WaitForExitAsync(), withMissingPath.WaitForExitAsync());

        Assert.Equal(unchecked((byte)-1), withoutArgument.ExitCode);
        Assert.Equal(unchecked((byte)-3), withMissingPath.ExitCode);
    }
}
