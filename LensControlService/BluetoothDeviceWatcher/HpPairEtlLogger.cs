/*
 * Runs an ETW trace session that records a driver provider into a timestamped .etl file under a
 * configured directory. The constructor creates the directory and fills the session properties.
 * Start prunes old files, starts the session and enables the provider; Stop disables the provider
 * and then stops the session. Constructor failures are only logged, so Start still runs with
 * whatever properties were set.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using LensControlService.BluetoothDeviceWatcher.DeviceDetection;
using LensControlService.Interfaces.Configuration;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.BluetoothDeviceWatcher
{
    public class HpPairEtlLogger : IEtlLogger
    {
        /// <summary>
        /// Provider id enabled in Start and disabled in Stop.
        /// </summary>
        public static readonly Guid HpPairTraceControlId = new Guid(0xb0093f2c, 0x94ed, 0x4d1f, 0xb8, 0xc6, 0xd8, 0xa8, 0x8a, 0x1a, 0x9e, 0x4a);
        public static readonly string HpPairDriverTraceSessionName = "HpPair Event Trace Session";
        public static readonly string HpPairDriverLogNamePrefix = "HpPairDriver_";
        public static readonly uint HpPairDriverLogFileSizeInMb = 16;
        public static readonly uint HpPairDriverTraceLogBufferSizeInKb = 4;
        public static readonly uint HpPairDriverLogFlushTimerInSec = 10;
        /// <summary>
        /// Applies to files already present when Start prunes. The new session's file comes
        /// afterwards, so up to six can exist while tracing.
        /// </summary>
        public static readonly int HpPairDriverMaxLogFilesToKeep = 5;
        public static readonly byte HpPairDriverLogLevel = 4;
        private readonly ILogger<HpPairEtlLogger> logger;
        private readonly IInterop interop;
        private readonly IFileSystem fileSystem;
        private readonly string hpPairDriverLogsProgramDataPath;
        private readonly string traceSessionName = HpPairDriverTraceSessionName;
        private readonly string logFile = string.Empty;
        private Interop.EventTraceProperties traceProperties;
        /// <summary>
        /// Session handle written by the start call in Start and used by both calls in Stop.
        /// </summary>
        private ulong session;

        public HpPairEtlLogger(ILogger<HpPairEtlLogger> logger, IOptions<ConstantsOptions> constantsOptions, IInterop interop, IFileSystem fileSystem)
        {
            this.logger = logger;
            this.interop = interop;
            this.fileSystem = fileSystem;
            hpPairDriverLogsProgramDataPath = constantsOptions.Value.HpPairDriverLogsProgramDataPath;

            try
            {
                fileSystem.CreateDirectory(hpPairDriverLogsProgramDataPath);
                // The UTC timestamp uses fixed-width fields, so sorting the names as text orders
                // them by creation time, which PruneLogFiles relies on.
                string fileName = HpPairDriverLogNamePrefix
                                  + DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss")
                                  + ".etl";
                logFile = Path.Combine(hpPairDriverLogsProgramDataPath, fileName);
                traceProperties = Interop.EventTraceProperties.Create(logFile, traceSessionName);
                traceProperties.bufferSize = HpPairDriverTraceLogBufferSizeInKb;
                traceProperties.logFileMode = 0x10000002;
                traceProperties.flushTimer = HpPairDriverLogFlushTimerInSec;
                traceProperties.maximumFileSize = HpPairDriverLogFileSizeInMb;
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"Error setting up ETL log directory and/or log files. {e}");
                }
            }
        }

        public void Start()
        {
            // Pruning runs before the session starts, so the new file is not counted.
            PruneLogFiles();
            uint result = interop.CallStartTrace(out session, traceSessionName, ref traceProperties);
            // An existing session with this name is left untouched, and the provider is not
            // enabled for it here.
            if (result == Interop.ERROR_ALREADY_EXISTS)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("There is a trace session: '" + traceSessionName + "' already in progress.");
                }

                return;
            }

            if (result != Interop.ERROR_SUCCESS)
            {
                Win32Exception e = new Win32Exception(interop.CallGetLastPInvokeError());
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"Failed to start trace: {e.Message} ({e.HResult}).");
                }

                return;
            }

            if (interop.CallEnableTrace(session, HpPairTraceControlId, Interop.EVENT_ENABLE_TRACE_ON, HpPairDriverLogLevel) != Interop.ERROR_SUCCESS)
            {
                Win32Exception e = new Win32Exception(interop.CallGetLastPInvokeError());
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"Failed to enable trace logging: {e.Message} ({e.HResult}).");
                }
                // Stops the session just started, so it does not keep running without its
                // provider.
                Stop();
            }
        }

        public void Stop()
        {
            // A failed disable is only a warning; the session is stopped below regardless.
            ulong error = interop.CallEnableTrace(session, HpPairTraceControlId, Interop.EVENT_ENABLE_TRACE_OFF, HpPairDriverLogLevel);
            if (error != Interop.ERROR_SUCCESS)
            {
                Win32Exception e = new Win32Exception(interop.CallGetLastPInvokeError());
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning($"Failed to disable trace logging: {e.Message} ({e.HResult}).");
                }
            }

            error = interop.CallControlTrace(session, traceSessionName, ref traceProperties, Interop.EVENT_TRACE_CONTROL_STOP);
            // Besides success, a result of 234 is not treated as a failure.
            if (error != Interop.ERROR_SUCCESS && error != 234)
            {
                Win32Exception e = new Win32Exception(interop.CallGetLastPInvokeError());
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"Failed to stop trace log session: {e.Message} ({e.HResult}).");
                }
            }
        }

        /// <summary>
        /// Example: eight matching files are sorted ascending then reversed, so indices 0 to 4 hold
        /// the five newest and indices 5 to 7, the three oldest, are deleted. With five or fewer
        /// files nothing is deleted.
        /// </summary>
        public void PruneLogFiles()
        {
            // The outer catch covers listing the directory, so a listing failure is logged and
            // does not reach Start.
            try
            {
                // Get all files with the prefix of the driverLogFilePrefix in HpPairDriverLogsProgramDataPath directory
                string[] logFiles = fileSystem.GetFiles(hpPairDriverLogsProgramDataPath, HpPairDriverLogNamePrefix + "*");

                int numberOfLogFiles = logFiles.Length;
                if (numberOfLogFiles > HpPairDriverMaxLogFilesToKeep)
                {
                    // Sort files with newest first
                    Array.Sort(logFiles);
                    Array.Reverse(logFiles);

                    for (int i = HpPairDriverMaxLogFilesToKeep; i < numberOfLogFiles; i++)
                    {
                        if (logger.IsEnabled(LogLevel.Debug))
                        {
                            logger.LogDebug("Deleting: " + logFiles[i] + ".");
                        }

                        // Each deletion has its own catch, so one locked or missing file does not
                        // stop deletion of the rest.
                        try
                        {
                            fileSystem.DeleteFile(logFiles[i]);
                        }
                        catch (Exception e)
                        {
                            if (logger.IsEnabled(LogLevel.Error))
                            {
                                logger.LogError($"Failed to delete file: '{logFiles[i]}'. {e}");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"Failed to prune files from: '{hpPairDriverLogsProgramDataPath}'. {e}");
                }
            }
        }
    }
}
