/*
 * Flashes firmware onto a device by running an external DFU executable as a hidden child process
 * and turning its console output into events. ProcessAsync stores the DfuData in a field and
 * checks that the executable exists. It then parses the hex VID/PID, builds a command line with
 * BuildExecutorArguments, and awaits StartDfuProcessAsync for the exit code. Stdout lines reach
 * OnOutputDataReceived on event threads and go through ParseOutputLine, which raises
 * ProgressChanged or ReplugDeviceState using the stored request. Each ProcessAsync call overwrites
 * the dfuData and dfuLogId fields, so overlapping calls on one instance would share them.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Logger = LensControlService.Utilities.Logging.Logger;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Logging;
using LensControlService.Utilities.Wrappers;
using LensControlService.Utilities.Wrappers.Process;
using Microsoft.Extensions.Logging;

namespace LensControlService.DfuExecution.Executor;

/// <summary>
/// Raised when the executor prints a "state:" line whose state text is exactly "Replug Device".
/// </summary>
public delegate void ReplugDeviceStateHandler(Guid dfuRequestId);
/// <summary>
/// update is the percentage text from a "DFU Complete:" line, for example "42".
/// </summary>
public delegate void ProgressChangedHandler(Guid dfuRequestId, string deviceSerialNumber, string update);

internal class DfuExecutor : IExecutor
{
    private readonly ILogger<DfuExecutor> logger;
    private readonly IFileSystem fileSystem;
    private readonly IServiceProvider serviceProvider;
    /// <summary>
    /// Compared case-insensitively as a substring of the executor path; --silentaudio is only
    /// considered on a match.
    /// </summary>
    private const string BtNeoDfuExecutorName = "btNeoDfu";
    /// <summary>
    /// Can be null because the constructor parameter defaults to null; BuildExecutorArguments
    /// checks for that before use.
    /// </summary>
    private readonly IOptions<SilentAudioOptions> silentAudioOptions;
    public event ProgressChangedHandler? ProgressChanged;
    public event ReplugDeviceStateHandler? ReplugDeviceState;

    /// <summary>
    /// Compared by exact string equality with DeviceData.Pid, so "9296" matches but a differently
    /// formatted PID would not.
    /// </summary>
    const string P5Pid = "9296";
    const string P5PidDfuMode = "9297";

    /// <summary>
    /// Replaced on every ProcessAsync call; output handlers read Request.Id and SerialNumber from
    /// it while the process runs.
    /// </summary>
    private DfuData dfuData = new DfuData();

    public DfuExecutor(ILogger<DfuExecutor> logger,
        IFileSystem fileSystem, IServiceProvider serviceProvider,
        IOptions<SilentAudioOptions>? silentAudioOptions = null)
    {
        this.serviceProvider = serviceProvider;
        this.silentAudioOptions = silentAudioOptions;
        this.fileSystem = fileSystem;
        this.logger = logger;
    }

    /// <summary>
    /// Request id text, used as the "DFU[id]" prefix in every log line of the current run.
    /// </summary>
    string dfuLogId = "";
    
    public async Task<int> ProcessAsync(DfuData dfuData)
    {
        this.dfuData = dfuData;
        dfuLogId = $"{dfuData.Request.Id}";

        // Trim removes any leading and trailing double quotes. The trimmed path is written back
        // into the caller's DfuData, and BuildExecutorArguments adds its own quoting.
        var trimmedFirmwarePath = dfuData.FirmwarePath.Trim('\"');
        dfuData.FirmwarePath = trimmedFirmwarePath;

        string? dir = Path.GetDirectoryName(dfuData.FirmwarePath) ?? string.Empty;
        // A missing firmware directory only produces a warning; the process is still started.
        if (!fileSystem.DirectoryExists(dir) && logger.IsEnabled(LogLevel.Warning))
        {
            logger.LogWarning("Wrong path to firmware file:" + Logger.SanitizeForLogs(dfuData.FirmwarePath));
        }

        if (!fileSystem.FileExists(dfuData.ExecutorPath))
        {
            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("DFU executor does not exist: " + Logger.SanitizeForLogs(dfuData.ExecutorPath));
            }
            // 1001 is returned in place of a process exit code when the executable file is
            // missing.
            return 1001;
        }

        // Parsed as hex without a prefix, so "9296" becomes 37526. Text that fails to parse
        // becomes -1, and that value is still passed, as "-v -1".
        var usbVid = int.TryParse(dfuData.DeviceData.Vid, System.Globalization.NumberStyles.AllowHexSpecifier, null, out var vid) ? vid : -1;
        var usbPid = int.TryParse(dfuData.DeviceData.Pid, System.Globalization.NumberStyles.AllowHexSpecifier, null, out var pid) ? pid : -1;
        var executorArguments = BuildExecutorArguments(usbVid, usbPid, dfuData);
        string processExecutableFilePath = dfuData.ExecutorPath;
        var processResult = await StartDfuProcessAsync(processExecutableFilePath, executorArguments);
        return processResult.exitCode;
    }

    private async Task<ProcessResults> StartDfuProcessAsync(string path, string arguments)
    {
        string? directory = Path.GetDirectoryName(path);

        var errors = new StringBuilder();
        // A new IProcess is resolved from the container on each call, so event handlers attached
        // below belong only to this run.
        IProcess dfuProcess = serviceProvider.GetRequiredService<IProcess>();
        dfuProcess.StartInfo.FileName = path;
        dfuProcess.StartInfo.Arguments = arguments;
        dfuProcess.StartInfo.CreateNoWindow = true;
        dfuProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
        dfuProcess.StartInfo.UseShellExecute = false;
        dfuProcess.StartInfo.RedirectStandardOutput = true;
        dfuProcess.StartInfo.RedirectStandardError = true;
        // The executable's own directory is used as the working directory, so relative paths the
        // tool uses resolve next to it.
        dfuProcess.StartInfo.WorkingDirectory = directory;
        dfuProcess.EnableRaisingEvents = true;

        dfuProcess.OutputDataReceived += OnOutputDataReceived;
        // Stderr lines are only collected here; they are logged after the process exits.
        dfuProcess.ErrorDataReceived += (_, dataReceivedEventArgs) => { errors.AppendLine(dataReceivedEventArgs.Data); };

        dfuProcess.Start();
        if (logger.IsEnabled(LogLevel.Trace))
        {
            logger.LogTrace($"DFU[{dfuLogId}] FilePath:{path}, arguments: {arguments}");
        }
        // Asynchronous reads must begin after Start. Both redirected streams are drained so the
        // child cannot block on a full pipe.
        dfuProcess.BeginOutputReadLine();
        dfuProcess.BeginErrorReadLine();

        await dfuProcess.WaitForExitAsync();
        // Collected stderr is logged as an error only for a nonzero exit code. For exit code 0 it
        // is logged at Information level, and only when Trace is enabled.
        if (errors.Length > 0)
        {
            if (dfuProcess.ExitCode != 0)
            {
                if (logger.IsEnabled(LogLevel.Error)) 
                {
                    logger.LogError($"DFU[{dfuLogId}] {errors}");
                }
            } 
            else if (logger.IsEnabled(LogLevel.Trace))
            {
                    logger.LogInformation($"DFU[{dfuLogId}] {errors}");
            }
        }
        else if(logger.IsEnabled(LogLevel.Trace))
        {
            logger.LogTrace($"DFU[{dfuLogId}] Executor exited with code: {dfuProcess.ExitCode}");
        }

        // ExitCode is read before Close, because Close releases the process resources that
        // ExitCode relies on.
        var processResults = new ProcessResults { exitCode = dfuProcess.ExitCode };
        dfuProcess.Close();

        return processResults;
    }

    /// <summary>
    /// A null Data marks the end of the stream. Exceptions are caught here so a parsing failure on
    /// the output event thread is only logged.
    /// </summary>
    private void OnOutputDataReceived(object _, DataReceivedEventArgs outputData)
    {
        try
        {
            var line = outputData.Data;
            if (line == null)
            {
                return;
            }

            ParseOutputLine(line);
        }
        catch (Exception e)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(e, $"DFU[{dfuLogId}] parsing received message failed.");
            }
        }
    }

    /// <summary>
    /// Example: "DFU Complete: 42 %" splits into ["DFU","Complete:","42","%"]. That gives four
    /// parts, parts[2]="42" parses as an int, and ProgressChanged fires with "42". Lines of any
    /// other shape are ignored.
    /// </summary>
    private void ParseOutputLine(string line)
    {
        if (logger.IsEnabled(LogLevel.Trace))
        {
            logger.LogTrace("DFU[" + dfuLogId + "] " + line);
        }

        if (line.StartsWith("DFU Complete: ") && line.EndsWith(" %"))
        {
            var parts = line.Split().Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            if (parts.Length != 4)
            {
                return;
            }

            var percentCompleted = parts[2];
            if (!int.TryParse(percentCompleted, out _))
            {
                return;
            }

            this.ProgressChanged?.Invoke(this.dfuData.Request.Id, this.dfuData.DeviceData.SerialNumber, percentCompleted);
            return;
        }
        // Empty entries are dropped, so extra spaces collapse. For example, "state:  Replug
        // Device" rejoins parts from index 1 into "Replug Device"; other states raise nothing.
        if(line.StartsWith("state: ")) {
            var parts = line.Split().Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            if (parts.Length <= 1)
            {
                return;
            }

            var state = string.Join(" ", parts, 1, parts.Length - 1);
            if (state == "Replug Device") {
                this.ReplugDeviceState?.Invoke(this.dfuData.Request.Id);
            }

        }
    }

    /// <summary>
    /// Arguments are emitted in this order: -v, -p (skipped for Recovery), -l, -f, --silentaudio,
    /// the address or serial, --force, then the two ignore flags. Each piece ends with a space
    /// except the last.
    /// </summary>
    internal string BuildExecutorArguments(int usbVid, int usbPid, DfuData dfuData)
    {
        var sb = new StringBuilder();
        sb.Append($"-v {usbVid} ");

        // As when in DFU mode P5 PID will change to P5PidDfuMode we won't have a valid P5 value so we ignore it
        if (dfuData.DeviceData.DfuProtocol != DeviceDfuProtocol.Recovery)
        {
            sb.Append($"-p {usbPid} ");
        }

        if (!string.IsNullOrWhiteSpace(dfuData.LanguageId))
        {
            sb.Append($"-l {QuoteArgument(dfuData.LanguageId)} ");
        }

        // The firmware path is always quoted, even without spaces, so the result looks like -f
        // "C:\fw\a.bin".
        sb.Append($"-f {QuoteArgument(dfuData.FirmwarePath, alwaysQuote: true)} ");
        
        // Check if silent audio is enabled
        if (dfuData.ExecutorPath.ToLower().Contains(BtNeoDfuExecutorName.ToLower())

            && silentAudioOptions != null
            && silentAudioOptions.Value.DevicesData != null
            && silentAudioOptions.Value.DevicesData
                .FirstOrDefault(x => x.Pid.ToLower() == dfuData.DeviceData.Pid.ToLower() &&
                                     VersionsHelper.Compare(dfuData.DeviceData.FirmwareVersion, x.MaxVersion) == -1) !=
            null)
        {
            sb.Append("--silentaudio ");
        }

        // Setups 'address' argument based on DeviceConnectionType and deviceId/paths

        if (dfuData.DeviceData.DeviceConnectionTypeToHostPc == "Bluetooth"
            && string.IsNullOrEmpty(dfuData.DeviceData.UsbConnectionBusDeviceId))
        {
            LogInformation($"DeviceId{Logger.SanitizeForLogs(dfuData.DeviceData.DeviceId)}, using device connection: {Logger.SanitizeForLogs(dfuData.DeviceData.DeviceConnectionTypeToHostPc)}, with address: {Logger.SanitizeForLogs(dfuData.DeviceData.Address)}");

            // Handle dongle pairing 
            if (!string.IsNullOrEmpty(dfuData.DeviceData.BluetoothAddress))
            {
                sb.Append($"--address {QuoteArgument(dfuData.DeviceData.BluetoothAddress)} ");
            }
            // Handle cable pairing
            else if (!string.IsNullOrEmpty(dfuData.DeviceData.Address))
            {
                sb.Append($"--address {QuoteArgument(dfuData.DeviceData.Address)} ");
            }
        }
        else 
        {
            // Always default to USB CDC (USB cable connection) whenever possible
            // Handle scenario of dual connection USB/Bluetooth,, most likely the case on Windows
            if (logger.IsEnabled(LogLevel.Information) 
                && !string.IsNullOrEmpty(dfuData.DeviceData.UsbConnectionBusDeviceId) 
                && dfuData.DeviceData.UsbConnectionBusDeviceId != dfuData.DeviceData.PrimaryConnectionBusDeviceId)
            {
                LogInformation($"DeviceId: {dfuData.DeviceData.DeviceId}, is MultiConnected, available paths: {dfuData.DeviceData.PrimaryConnectionBusDeviceId}; {dfuData.DeviceData.UsbConnectionBusDeviceId}, using device connection: USB, on path: {dfuData.DeviceData.UsbConnectionBusDeviceId}");
            }
            else
            {
                //Direct USB connection
                LogInformation($"DeviceId: {dfuData.DeviceData.DeviceId}, using device connection: {dfuData.DeviceData.DeviceConnectionTypeToHostPc}, on path: {dfuData.DeviceData.PrimaryConnectionBusDeviceId}");
            
            }
            sb.Append(GetSerialOrAddressArgumentForUsbDevice(dfuData.DeviceData));
        }

        // --force is added if either the request asks for recovery mode or the device reports the
        // Recovery protocol.
        if (dfuData.RecoveryMode || dfuData.DeviceData.DfuProtocol == DeviceDfuProtocol.Recovery)
        {
            sb.Append("--force ");
        }

        sb.Append("--ignore_crc ");
        sb.Append("--ignore_version_check");

        return sb.ToString();
    }

    /// <summary>
    /// Precedence is: the address for a P5 PID in Recovery, then the serial number, then the
    /// address. If none is available, an error is logged and an empty string is returned, so no
    /// device selector is passed.
    /// </summary>
    internal string GetSerialOrAddressArgumentForUsbDevice(DeviceData deviceData)
    {
        if (deviceData.Pid == P5Pid || deviceData.Pid == P5PidDfuMode)
        {
            if (deviceData.DfuProtocol == DeviceDfuProtocol.Recovery)
            {
                LogInformation("P5 in DFU mode detected. Using address: {DeviceData.Address}", deviceData.Address);
                return "--address " + QuoteArgument(deviceData.Address) + " ";
            }
        }

        if (!string.IsNullOrEmpty(deviceData.SerialNumber))
        {
            LogInformation("Using serial number: {DeviceData.SerialNumber}", deviceData.SerialNumber);
            return "--serial " + QuoteArgument(deviceData.SerialNumber) + " ";
        }

        if (!string.IsNullOrEmpty(deviceData.Address))
        {
            LogInformation("Using address: {DeviceData.Address}", deviceData.Address);
            return "--address " + QuoteArgument(deviceData.Address) + " ";
        }

        LogError("No serial number or address available for device {DeviceData.DeviceId}", deviceData.DeviceId);
        return "";
    }

    /// <summary>
    /// Quotes a value for Windows-style argument parsing, and returns it unchanged if it is
    /// nonempty and has no whitespace or quote (unless alwaysQuote is set). Backslashes are doubled
    /// only before a quote or the closing quote. For example, a\"b becomes "a\\\"b", and C:\x\
    /// becomes "C:\x\\".
    /// </summary>
    private static string QuoteArgument(string? value, bool alwaysQuote = false)
    {
        value ??= string.Empty;
        // Null is treated as empty, and an empty value is returned unquoted unless alwaysQuote is
        // set.
        if (!alwaysQuote && (value.Length == 0 || value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '\r', '"' }) < 0))
        {
            return value;
        }

        var quoted = new StringBuilder("\"");
        int backslashes = 0;
        foreach (var c in value)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            quoted.Append(c);
        }

        // Trailing backslashes are doubled so the last one does not escape the closing quote.
        quoted.Append('\\', backslashes * 2);
        quoted.Append('"');
        return quoted.ToString();
    }

    /// <summary>
    /// The message is a logging template filled from args; the level check avoids formatting when
    /// Information is off.
    /// </summary>
    private void LogInformation(string? message, params object?[] args)
    {
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation(message, args);
        }
    }

    private void LogError(string? message, params object?[] args)
    {
        if (logger.IsEnabled(LogLevel.Error))
        {
            logger.LogError(message, args);
        }
    }
}
