/*
 * Sets up the process-wide Serilog logger and prunes old log files, both keyed on the base file
 * name given to the constructor. Configure names each run's file with a UTC timestamp and sends
 * events to that file, and to the console if asked, using the pipe formatter. ClearLogs finds
 * files matching that base name and deletes by count, then by age.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace CalveBex.Logging;

public class LogManager
{
    private readonly string _baseLogFileName;

    public LogManager(string logFileName)
    {
        _baseLogFileName = logFileName;
    }

    public void Configure(string logsDir, bool wantsConsole)
    {
        var now = DateTime.UtcNow;
        // A base name of "app" gives "app_yyyyMMdd_HHmmss_fff.log", and ClearLogs matches this
        // with "app_*.log"; the milliseconds make name clashes between runs unlikely.
        var logFile = $"{_baseLogFileName}_{now:yyyyMMdd_HHmmss_fff}.log";
        var logPath = Path.Combine(logsDir, logFile);

        // Events below Information are dropped before reaching any sink, so the file sink's
        // Verbose limit adds no filtering. Each file rolls at 10 MB, and at most 10 files are
        // kept.
        var loggerConfig = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                new SerilogPipeTextFormatter(),
                logPath,
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                fileSizeLimitBytes: 10 * 1024 * 1024, // 10 MB
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 10);

        if (wantsConsole)
        {
            loggerConfig = loggerConfig.WriteTo.Console(new SerilogPipeTextFormatter());
        }

        // Every later static Log call in the process uses this logger until Configure is called
        // again.
        Serilog.Log.Logger = loggerConfig.CreateLogger();
    }

    public void ClearLogs(string logsDir)
    {
        try
        {
            // Keep at most the last 10 logs, none older than a week
            var prefix = _baseLogFileName + "_";
            // Oldest first, so Take removes the oldest files. With 13 matches, the first 3 are
            // deleted and 10 remain.
            var logFiles = Directory.GetFiles(logsDir, prefix + "*.log")
                .OrderBy(f => File.GetCreationTime(f))
                .ToList();

            // Delete old logs beyond 10
            if (logFiles.Count > 10)
            {
                var toDelete = logFiles.Take(logFiles.Count - 10).ToList();
                foreach (var f in toDelete)
                {
                    File.Delete(f);
                    logFiles.Remove(f);
                }
            }

            // Delete logs older than 1 week
            var oneWeekAgo = DateTime.UtcNow.AddDays(-7);
            foreach (var f in logFiles)
            {
                // Only the files that survived the count pass are checked here.
                if (File.GetCreationTime(f) < oneWeekAgo)
                {
                    File.Delete(f);
                }
            }
        }
        catch
        {
            // Be silent as logging failure should not affect app
        }
    }
}
