/*
 * Reads macOS hardware and OS details by running command-line tools (system_profiler, sysctl,
 * sw_vers) and parsing their text output, plus one CoreFoundation call for the install date.
 * StartProcessAsync is the single path to those tools: each public getter calls it, blocks on
 * .Result, then picks out a line or number with a regex. Every getter catches its own exceptions,
 * logs them and returns an empty string or 0, so callers never see a failure, only a missing
 * value. Several getters run system_profiler SPHardwareDataType separately, so the tool runs once
 * per call and nothing is cached.
 */
using LensControlService.Utilities;
using LensControlService.Utilities.Wrappers.Process;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LensControlService.SystemInformation
{
    public class MacInfoHelper : IInfoHelper
    {
        private readonly ILogger<MacInfoHelper> logger;
        private readonly IServiceProvider serviceProvider;
        private readonly IEnvironmentProvider environmentProvider;
        private readonly IMacOSCoreFoundationInterop macOSCoreFoundationInterop;

        /// <summary>
        /// Anchored at the line start with optional leading whitespace, so only the "Hardware
        /// UUID:" label line matches and not a line that merely mentions it.
        /// </summary>
        private const string HardwareUUIDRegex = "^\\s*Hardware UUID:";
        private const string AppleManufacturer = "Apple Inc.";
        /// <summary>
        /// Fallback text handed to Convert when a regex finds no digits, so the parse yields 0
        /// instead of throwing.
        /// </summary>
        private const string ZERO = "0";

        public MacInfoHelper(ILoggerFactory loggerFactory, IServiceProvider serviceProvider, IEnvironmentProvider environmentProvider, IMacOSCoreFoundationInterop macOSCoreFoundationInterop)
        {
            logger = loggerFactory.CreateLogger<MacInfoHelper>();
            this.serviceProvider = serviceProvider;
            this.environmentProvider = environmentProvider;
            this.macOSCoreFoundationInterop = macOSCoreFoundationInterop;
        }

        /// <summary>
        /// Splits on both '\n' and '\r' and drops empty entries, so CRLF and LF output give the
        /// same lines. The match ignores case and the first matching line is returned whole, label
        /// included. Callers therefore still have to split off the value. Returns an empty string
        /// when no line matches.
        /// </summary>
        private string FilterOutput(string output, string pattern)
        {
            string[] lines = output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            var regex = new Regex(pattern, RegexOptions.IgnoreCase);

            return lines.FirstOrDefault(line => regex.IsMatch(line)) ?? string.Empty;
        }

        public string GetInformationUUID()
        {
            try
            {
                // Blocking on .Result wraps any process failure in an AggregateException, and the
                // catch below handles that as well.
                var output = StartProcessAsync("system_profiler", "SPHardwareDataType").Result;
                var filteredOutput = FilterOutput(output, HardwareUUIDRegex);

                if (!string.IsNullOrEmpty(filteredOutput))
                {
                    // Takes the text after the first colon, e.g. "    Hardware UUID: ABC-123"
                    // gives "ABC-123". A value that itself contained a colon would be cut at that
                    // colon.
                    return filteredOutput.Split(':')[1].Trim();
                }
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Failed to get Hardware UUID from system_profiler");
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets a process object from the service provider on each call and configures it to run
        /// without a shell and with both streams redirected. Stdout is gathered line by line with
        /// AppendLine, so the result ends in a newline and callers trim or regex it. Stderr is only
        /// logged, never returned. A non-zero exit code alone does not throw, and the caller still
        /// gets whatever stdout held.
        /// </summary>
        public virtual async Task<string> StartProcessAsync(string command, string arguments = "")
        {
            var errors = new StringBuilder();
            var output = new StringBuilder();

            var process = serviceProvider.GetRequiredService<IProcess>();
            process.StartInfo.FileName = command;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.EnableRaisingEvents = true;
            process.ErrorDataReceived += (sender, dataReceivedEventArgs) => errors.Append(dataReceivedEventArgs.Data);
            process.OutputDataReceived += (sender, dataReceivedEventArgs) => output.AppendLine(dataReceivedEventArgs.Data);

            process.Start();

            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace("Load process information");
            }

            // Asynchronous reading can only begin after Start. Reading both streams this way keeps
            // a full stderr pipe from stalling the child while stdout is read.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            await process.WaitForExitAsync();

            if (errors.Length > 0)
            {
                if(process.ExitCode != 0)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError($"Failed to get process {errors}");
                    }
                }
                else
                {
                    if(logger.IsEnabled(LogLevel.Trace))
                    {
                        logger.LogInformation($"Failed to get process {errors}");
                    }
                }
            }
            else
            {
                if (logger.IsEnabled(LogLevel.Trace))
                {
                    logger.LogTrace($"Executor exited with code: {process.ExitCode}");
                }
            }

            process.Close();
            return output.ToString();
        }

        public string GetOSArchitecture()
        {
            return System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString();
        }

        public string GetHostManufacturer()
        {
            return AppleManufacturer;
        }

        public int GetTotalMemoryMb()
        {
            try
            {
                int totalMemoryMb = (int)(Convert.ToDouble(StartProcessAsync("sysctl", "-n hw.memsize").Result) / 1048576);
                return totalMemoryMb;
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Failed to get total memory from sysctl");
                }
            }

            return 0;
        }

        public int GetCPUCount()
        {
            try
            {
                var physicalCpuCount = StartProcessAsync("sysctl", "-n hw.physicalcpu").Result;
                // Takes the first run of digits, e.g. "8\n" gives 8. With no digits the fallback
                // "0" yields 0.
                var physicalCpuCountOutput = Regex.Match(physicalCpuCount, "\\d+");
                return Convert.ToInt32(physicalCpuCountOutput.Success ? physicalCpuCountOutput.Value : ZERO);
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Failed to get cpu count from sysctl");
                }
            }

            return 0;
        }

        public string GetCPUClass()
        {
            try
            {
                var output = StartProcessAsync("sysctl", "-n machdep.cpu.brand_string").Result;
                return output.Trim();
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Failed to get cpu class from sysctl");
                }
            }

            return string.Empty;
        }

        public double GetCPUSpeedGHz()
        {
            try
            {
                var output = StartProcessAsync("system_profiler", "SPHardwareDataType").Result;
                output = FilterOutput(output, "Processor Speed");
                // The unescaped '.' matches any character, so "2,3 GHz" matches as well as "2.3
                // GHz". The comma is then swapped for a dot and parsed with the invariant culture,
                // giving 2.3 either way. When no "Processor Speed" line exists the filtered text
                // is empty and the result is 0.
                var cpuSpeedOutput = Regex.Match(output, "\\d+.\\d+");
                return Convert.ToDouble(cpuSpeedOutput.Success ? cpuSpeedOutput.Value.Replace(',', '.') : ZERO, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Failed to get cpu speed from system_profiler");
                }
            }

            return 0;
        }

        public string GetInstallationDate()
        {
            try
            {
                DateTime installDate = macOSCoreFoundationInterop.GetAppInstallDate();

                // Converted to UTC before formatting. ToString() uses the current culture's date
                // format, so the text differs between locales.
                installDate = installDate.ToUniversalTime();

                return installDate.ToString();
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    // Only the exception message is logged, not the exception object.
                    logger.LogWarning(e.Message, "Failed to get app install date from main bundle");
                }
                return string.Empty;
            }
        }

        public string GetProductId()
        {
            try
            {
                var output = StartProcessAsync("system_profiler", "SPHardwareDataType").Result;
                // The pattern only selects the line. The capture group is not used, and the value
                // is taken by splitting on the first colon, e.g. "Serial Number (system): C02XYZ"
                // gives "C02XYZ".
                output = FilterOutput(output, @"Serial Number.*:\s*(\S+)");

                if (!string.IsNullOrEmpty(output))
                {
                    return output.Split(':')[1].Trim();
                }
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Failed to get product id from system_profiler");
                }
            }

            return string.Empty;
        }

        public string GetSystemModel()
        {
            try
            {
                var output = StartProcessAsync("sysctl", "-n hw.model").Result;
                return output.Trim();
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Failed to get system model from sysctl");
                }
            }

            return string.Empty;
        }

        public string GetHardwareRevision()
        {
            try
            {
                // Returns the trimmed output of sw_vers -productVersion, that is the macOS version
                // string.
                var output = StartProcessAsync("sw_vers", "-productVersion").Result;
                return output.Trim();
            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Failed to get hardware revision from sw_vers");
                }
            }

            return string.Empty;
        }

        // MacSystemInformation leaves these fields empty on macOS, so there is nothing to read.
        public string GetInstalledRamGb() => string.Empty;

        public string GetUsableRamGb() => string.Empty;

        public string GetCPUType() => string.Empty;

        public string GetEdition() => string.Empty;

        public string GetBiosSerialNumber() => string.Empty;

        public string GetBaseBoardManufacturer() => string.Empty;

        public string GetBaseBoardProduct() => string.Empty;
    }
}
