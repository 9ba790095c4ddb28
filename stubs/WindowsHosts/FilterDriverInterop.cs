// Stand-in for the Bluetooth pairing filter driver and the Windows calls that 030 makes through IInterop (CfgMgr, I/O completion port, radio, ETW, SetupAPI); those libraries are missing off Windows (README).
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using LensControlService.BluetoothDeviceWatcher.DeviceDetection;
using static LensControlService.BluetoothDeviceWatcher.DeviceDetection.Interop;

namespace WindowsHosts;

/// <summary>
/// The driver's control device comes and goes with ControlDeviceArrives and ControlDeviceRemovalRequested;
/// while it is present it is listed and opens. DeviceIoControl keeps the pair-request IOCTLs pending until
/// PairRequest fills one and queues it on the completion port. The radio knows the paired addresses as
/// authenticated; the INF folder holds the oemN.inf → original name list. Handles are numbers.
/// </summary>
public unsafe class FilterDriverInterop(IEnumerable<ulong> pairedAddresses, IDictionary<string, string> oemInfs) : IInterop
{
    public const string ControlDevice = @"\\?\ROOT#SYSTEM#0000#{e042db47-ce90-449c-a35c-3f7fac46ab8c}";
    private static readonly Guid ControlInterface = new("e042db47-ce90-449c-a35c-3f7fac46ab8c");
    private const int ERROR_FILE_NOT_FOUND = 2, ERROR_INVALID_HANDLE = 6, ERROR_INVALID_PARAMETER = 87,
        ERROR_INSUFFICIENT_BUFFER = 122, ERROR_ABANDONED_WAIT_0 = 735, ERROR_IO_PENDING = 997, ERROR_NOT_FOUND = 1168;

    [ThreadStatic] private static int lastError;
    private readonly object sync = new();
    private readonly Dictionary<nint, (CmNotifyFilterType Type, nint Target, CmNotifyCallback Callback)> registrations = [];
    private readonly HashSet<nint> devices = [], radios = [];
    private readonly Dictionary<nint, (nint Device, BlockingCollection<(nint Overlapped, uint Bytes, uint Key)> Queue)> ports = [];
    private readonly List<(nint Device, byte[] Buffer, nint Overlapped)> pending = [];
    private readonly HashSet<string> traceSessions = [];
    private nint lastHandle = 0x100;
    private bool present;

    /// <summary>
    /// Whether a handle to the control device is open.
    /// </summary>
    public bool Opened { get { lock (sync) return devices.Count > 0; } }

    public void ControlDeviceArrives()
    {
        lock (sync)
            present = true;
        Notify(CmNotifyFilterType.CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE, CmNotifyAction.CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL);
    }

    /// <summary>
    /// The driver is about to unload (a reinstall, the adapter switched off): the handles' owners are
    /// asked to close them, and the device goes.
    /// </summary>
    public void ControlDeviceRemovalRequested()
    {
        Notify(CmNotifyFilterType.CM_NOTIFY_FILTER_TYPE_DEVICEHANDLE, CmNotifyAction.CM_NOTIFY_ACTION_DEVICEQUERYREMOVE);
        lock (sync)
            present = false;
    }

    /// <summary>
    /// A device asks to pair: its 9-byte payload completes one pending IOCTL. False when none is pending.
    /// </summary>
    public bool PairRequest(byte[] payload)
    {
        lock (sync)
        {
            var index = pending.FindIndex(p => ports.Values.Any(port => port.Device == p.Device));
            if (index < 0)
                return false;
            var (device, buffer, overlapped) = pending[index];
            pending.RemoveAt(index);
            // The buffer is pinned by Overlapped.UnsafePack, as the driver writes into it.
            payload.CopyTo(buffer, 0);
            ports.Values.Single(p => p.Device == device).Queue.Add((overlapped, (uint)payload.Length, 0));
            return true;
        }
    }

    private void Notify(CmNotifyFilterType type, CmNotifyAction action)
    {
        List<(nint Context, CmNotifyCallback Callback)> callbacks;
        lock (sync)
            callbacks = registrations.Where(r => r.Value.Type == type && (type != CmNotifyFilterType.CM_NOTIFY_FILTER_TYPE_DEVICEHANDLE || devices.Contains(r.Value.Target)))
                .Select(r => (r.Key, r.Value.Callback)).ToList();
        // Only the filter type is filled in; Windows also passes the interface class and symbolic
        // link for interface events.
        var eventData = new CmNotifyEventData { filterType = type };
        foreach (var (context, callback) in callbacks)
            callback(context, IntPtr.Zero, action, (nint)(&eventData), sizeof(CmNotifyEventData));
    }

    private static T Fail<T>(int error, T result)
    {
        lastError = error;
        return result;
    }

    /// <summary>
    /// Only the control device's exact path opens, and only while it is present; access, sharing
    /// and flags are ignored, and the handle is a counter.
    /// </summary>
    public IntPtr CallCreateFile(string fileName, ulong dwDesiredAccess, ulong dwShareMode, IntPtr lpSecurityAttributes,
        ulong dwCreationDisposition, ulong dwFlagsAndAttributes, IntPtr hTemplateFile)
    {
        lock (sync)
        {
            if (!present || fileName != ControlDevice)
                return Fail(ERROR_FILE_NOT_FOUND, new IntPtr(-1));
            devices.Add(++lastHandle);
            return lastHandle;
        }
    }

    public bool CallCloseHandle(IntPtr hObject)
    {
        lock (sync)
        {
            if (ports.Remove(hObject, out var port))
                port.Queue.CompleteAdding();
            else if (devices.Remove(hObject))
                pending.RemoveAll(p => p.Device == hObject);
            else if (!radios.Remove(hObject))
                return Fail(ERROR_INVALID_HANDLE, false);
            return true;
        }
    }

    /// <summary>
    /// Only the pair-request IOCTL with an output buffer of 9 bytes or more is taken, and it stays
    /// pending until PairRequest completes it; the input buffer and lpBytesReturned are unused.
    /// </summary>
    public bool CallDeviceIoControl(IntPtr hDevice, ulong dwIoControlCode, IntPtr lpInBuffer, ulong nInBufferSize, byte[] lpOutBuffer,
        ulong nOutBufferSize, ref int lpBytesReturned, IntPtr lpOverlapped)
    {
        lock (sync)
        {
            if (!devices.Contains(hDevice))
                lastError = ERROR_INVALID_HANDLE;
            else if (dwIoControlCode != IOCTL_VALNENEX_DEVICE_PAIR_REQUESTED_NOTIFICATION || nOutBufferSize < 9)
                lastError = ERROR_INVALID_PARAMETER;
            else
            {
                pending.Add((hDevice, lpOutBuffer, lpOverlapped));
                lastError = ERROR_IO_PENDING;
            }
            return false;
        }
    }

    public IntPtr CallCreateIoCompletionPort(IntPtr fileHandle, IntPtr existingCompletionPort, uint completionKey, uint numberOfConcurrentThreads)
    {
        lock (sync)
        {
            if (!devices.Contains(fileHandle))
                return Fail(ERROR_INVALID_HANDLE, new IntPtr(-1));
            ports[++lastHandle] = (fileHandle, []);
            return lastHandle;
        }
    }

    /// <summary>
    /// A timeout fails with ERROR_ABANDONED_WAIT_0 here, where Windows gives WAIT_TIMEOUT and keeps
    /// that code for a port closed during the wait.
    /// </summary>
    public bool CallGetQueuedCompletionStatus(IntPtr completionPort, out uint ptrBytesTransferred, out uint ptrCompletionKey, IntPtr lpOverlapped, uint dwMilliseconds)
    {
        (ptrBytesTransferred, ptrCompletionKey) = (0, 0);
        (nint Device, BlockingCollection<(nint Overlapped, uint Bytes, uint Key)> Queue) port;
        lock (sync)
            if (!ports.TryGetValue(completionPort, out port))
                return Fail(ERROR_INVALID_HANDLE, false);
        // Closing the port ends the wait.
        if (!port.Queue.TryTake(out var packet, dwMilliseconds == uint.MaxValue ? -1 : (int)dwMilliseconds))
            return Fail(ERROR_ABANDONED_WAIT_0, false);
        *(nint*)lpOverlapped = packet.Overlapped;
        (ptrBytesTransferred, ptrCompletionKey) = (packet.Bytes, packet.Key);
        return true;
    }

    public bool CallPostQueuedCompletionStatus(IntPtr completionPort, uint dwNumberOfBytesTransferred, uint dwCompletionKey, IntPtr lpOverlapped)
    {
        lock (sync)
            return ports.TryGetValue(completionPort, out var port) ? port.Queue.TryAdd((lpOverlapped, dwNumberOfBytesTransferred, dwCompletionKey)) : Fail(ERROR_INVALID_HANDLE, false);
    }

    public int CallGetLastPInvokeError() => lastError;

    /// <summary>
    /// pContext is ignored: the callback later gets this registration handle first and a null
    /// context.
    /// </summary>
    public Configret CallCmRegisterNotification(IntPtr pFilter, IntPtr pContext, CmNotifyCallback pCallback, out IntPtr pNotifyContext)
    {
        var filter = Marshal.PtrToStructure<CmNotifyFilter>(pFilter);
        lock (sync)
            registrations[pNotifyContext = ++lastHandle] = (filter.filterType, filter.hTarget, pCallback);
        return Configret.CR_SUCCESS;
    }

    public Configret CallCmUnregisterNotification(IntPtr pContext)
    {
        lock (sync)
            registrations.Remove(pContext);
        return Configret.CR_SUCCESS;
    }

    /// <summary>
    /// The present interfaces of the class, UTF-16, each ended by a null and the list by another.
    /// </summary>
    private string InterfaceList(Guid interfaceClass)
    {
        lock (sync)
            return (present && interfaceClass == ControlInterface ? ControlDevice + "\0" : "") + "\0";
    }

    public Configret CallCmGetDeviceInterfaceListSize(out uint pulLen, Guid interfaceClassGuid, string pDeviceID, CmGetDeviceInterfaceList ulFlags)
    {
        pulLen = (uint)InterfaceList(interfaceClassGuid).Length;
        return Configret.CR_SUCCESS;
    }

    public Configret CallCmGetDeviceInterfaceList(Guid interfaceClassGuid, string pDeviceID, byte[] buffer, uint bufferLen, CmGetDeviceInterfaceList ulFlags)
    {
        var list = Encoding.Unicode.GetBytes(InterfaceList(interfaceClassGuid));
        if (list.Length > bufferLen)
            return Configret.CR_BUFFER_SMALL;
        list.CopyTo(buffer, 0);
        return Configret.CR_SUCCESS;
    }

    /// <summary>
    /// Always finds one radio, returning its handle as the find handle too; Windows returns null
    /// when there is no radio.
    /// </summary>
    public IntPtr CallBluetoothFindFirstRadio(ref BluetoothFindRadioParams pBtFRp, out IntPtr phRadio)
    {
        lock (sync)
            radios.Add(phRadio = ++lastHandle);
        return phRadio;
    }

    /// <summary>
    /// Only fRemembered and fAuthenticated are set, for a paired address; name, class and times
    /// stay as passed in.
    /// </summary>
    public uint CallBluetoothGetDeviceInfo(IntPtr hRadio, ref BluetoothDeviceInfo pBtDi)
    {
        lock (sync)
            if (!radios.Contains(hRadio))
                return ERROR_INVALID_HANDLE;
        if (!pairedAddresses.Contains(pBtDi.address))
            return ERROR_NOT_FOUND;
        pBtDi.fRemembered = pBtDi.fAuthenticated = true;
        return ERROR_SUCCESS;
    }

    /// <summary>
    /// Starts the named session, creating its log file; a running session of that name already exists.
    /// </summary>
    public uint CallStartTrace(out ulong traceHandle, string instanceName, ref EventTraceProperties properties)
    {
        traceHandle = 0;
        lock (sync)
        {
            if (traceSessions.Contains(instanceName))
                return ERROR_ALREADY_EXISTS;
            try
            {
                // No ETW session runs; the log file stays empty.
                File.Create(properties.logFileName).Dispose();
            }
            catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
            {
                return ERROR_INVALID_PARAMETER;
            }
            traceSessions.Add(instanceName);
            traceHandle = (ulong)++lastHandle;
            return ERROR_SUCCESS;
        }
    }

    public ulong CallControlTrace(ulong traceId, string instanceName, ref EventTraceProperties properties, ulong controlCode)
    {
        // Only a stop has an effect; other codes succeed without filling properties.
        lock (sync)
            return controlCode != EVENT_TRACE_CONTROL_STOP || traceSessions.Remove(instanceName) ? ERROR_SUCCESS : 4201; // ERROR_WMI_INSTANCE_NOT_FOUND
    }

    public ulong CallEnableTrace(ulong traceHandle, in Guid providerId, uint controlCode, byte level) =>
        traceHandle == 0 ? ERROR_INVALID_HANDLE : ERROR_SUCCESS;

    public int CallSetupGetInfFileList(string? dirPath, uint infStyle, byte[]? buffer, uint bufferLen, out uint requiredSize)
    {
        // Lists the configured names whatever dirPath and infStyle are.
        var list = string.Concat(oemInfs.Keys.Select(name => name + "\0")) + "\0";
        requiredSize = (uint)list.Length;
        if (buffer == null || bufferLen < list.Length * sizeof(char))
            return Fail(ERROR_INSUFFICIENT_BUFFER, 0);
        Encoding.Unicode.GetBytes(list).CopyTo(buffer, 0);
        return 1;
    }

    /// <summary>
    /// The information block holds the INF's name, which SetupQueryInfOriginalFileInformation reads.
    /// </summary>
    public int CallSetupGetInfInformation(string infSpec, uint searchControl, SafeHandle returnBuffer, uint returnBufferSize, out uint requiredSize)
    {
        requiredSize = (uint)((infSpec.Length + 1) * sizeof(char));
        if (!oemInfs.ContainsKey(infSpec))
            return Fail(ERROR_FILE_NOT_FOUND, 0);
        if (returnBuffer.IsInvalid)
            return 1;
        if (returnBufferSize < requiredSize)
            return Fail(ERROR_INSUFFICIENT_BUFFER, 0);
        Marshal.Copy((infSpec + "\0").ToCharArray(), 0, returnBuffer.DangerousGetHandle(), infSpec.Length + 1);
        return 1;
    }

    public int CallSetupQueryInfOriginalFileInformation(SafeHandle infInformation, uint infIndex, IntPtr alternatePlatformInfo, SafeHandle originalFileInfo)
    {
        var info = (SpOriginalFileInfo*)originalFileInfo.DangerousGetHandle();
        // infIndex is ignored, and only the original INF name is written, not the original catalog
        // name.
        if (info->cbSize != sizeof(SpOriginalFileInfo) || !oemInfs.TryGetValue(Marshal.PtrToStringUni(infInformation.DangerousGetHandle())!, out var original))
            return Fail(ERROR_INVALID_PARAMETER, 0);
        (original + "\0").AsSpan().CopyTo(new Span<char>(info->originalInfName, (int)WinDef.MAX_PATH));
        return 1;
    }
}
