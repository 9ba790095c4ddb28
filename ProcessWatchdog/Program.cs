/*
 * Keeps one copy of the program whose path is the first argument running: each pass kills every
 * process with its name, starts it, waits for it to exit, then pauses a second and repeats. A
 * named mutex built from the file name lets only one watchdog per name run at once. Progress is
 * logged to a per-program folder under local application data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalveBex.Logging;
using Serilog;

class Program
{
    static async Task<int> Main(string[] args)
    {
        // Each way the watchdog can stop has its own negative code; no path returns zero.
        const int exitFailedToGetSessionId = -4;
        const int exitMissingCliArgument = -1;
        const int exitWatchdogFailed = -2;
        const int exitMutexNessCheckFailed = -3;
        const int exitAlreadyRunning = -5;

        // Session 0 is where Windows services run, with no interactive desktop for the started
        // program; this case returns -4.
        if (Process.GetCurrentProcess().SessionId == 0)
        {
            // Exit if running in session 0
            return exitFailedToGetSessionId;
        }

        if (args.Length < 1)
        {
            return exitMissingCliArgument;
        }

        var processPath = args[0];
        var processFileName = Path.GetFileName(processPath);

        var processNameWithoutExtension = Path.GetFileNameWithoutExtension(processFileName);
        var mutexName = $"ProcessWatchdog.{processNameWithoutExtension}";
        // initiallyOwned is false, so the mutex is never acquired and only its existence matters.
        // createdNew is false when another handle to this name is open, such as another watchdog
        // for the same file name, even if it came from a different folder.
        var mutex = new Mutex(false, mutexName, out var createdNew);

        try
        {
            if (!createdNew)
            {
                return exitAlreadyRunning;
            }

            var logManager = new LogManager($"ProcessWatchdog-{processNameWithoutExtension}");
            const string appName = "Process Watchdog";
            const string companyName = "Valnenex";
            var baseLogsDir = Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), companyName),
                appName);
            logManager.Configure(Path.Combine(baseLogsDir, "Logs"), false);
            var logger = Log.Logger;
            logger.Information($"Starting watchdog with PID {Environment.ProcessId}, monitoring {processFileName}");

            try
            {
                // Counts consecutive missing checks and is reset once the file is found again;
                // the fifth missing check ends the helper, roughly four seconds after the
                // first.
                var retriesWhenNotExisting = 5;
                while (true)
                {
                    try
                    {
                        if (!File.Exists(processPath))
                        {
                            logger.Information($"Process path {processPath} does not exist, retrying in 1 second");
                            if (--retriesWhenNotExisting <= 0)
                            {
                                logger.Information($"Process path does not exist, giving up");
                                return exitMutexNessCheckFailed;
                            }

                            await Task.Delay(TimeSpan.FromSeconds(1));
                            continue;
                        }

                        retriesWhenNotExisting = 5;

                        // Matching is by name without extension, so this also finds copies not
                        // started here. A Kill that fails throws into the catch below, and the
                        // whole pass is retried.
                        var existingProcesses = Process.GetProcessesByName(processNameWithoutExtension).ToList();
                        if (existingProcesses.Any())
                        {
                            logger.Information("Killing all existing instances");
                            existingProcesses.ForEach(p =>
                            {
                                logger.Information($"Killing an instance with PID {p.Id}");
                                p.Kill();
                            });
                        }

                        using var instance = new Process();
                        instance.StartInfo = new ProcessStartInfo(processPath);
                        instance.EnableRaisingEvents = true;
                        logger.Information($"Starting new instance");
                        instance.Start();
                        logger.Information($"Instance with PID {instance.Id} is running");
                        logger.Information("Waiting for instance to exit");
                        await instance.WaitForExitAsync();
                        logger.Information($"Instance exited, restarting");
                    }
                    catch (Exception e)
                    {
                        logger.Information(e, "Process instance could not be started, retrying");
                    }

                    try
                    {
                        // This limits restarts to one per second when the program exits at once. A
                        // missing file skips this delay through continue.
                        await Task.Delay(TimeSpan.FromSeconds(1));
                    }
                    catch (Exception e)
                    {
                        logger.Information(e, "Delay interrupted");
                    }
                }
            }
            catch (Exception e)
            {
                logger.Information(e, "Watchdog failed");
                return exitWatchdogFailed;
            }
        }
        finally
        {
            // The mutex stays open until the watchdog ends, so the name is taken for its whole
            // run.
            mutex?.Dispose();
        }
    }
}
